namespace ElvoNia.AgentCleanupTool
{
    internal class CleanupSteps
    {
        internal ToolResults DoActions(ToolOptions options)
        {
            throw new System.NotImplementedException();
        }
    }
}
