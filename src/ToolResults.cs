namespace ElvoNia.AgentCleanupTool
{
    /// <summary>
    /// The tool's exit codes. Negative values are errors that stop the run before any action;
    /// positive values are what an action found or did, the highest one of the run wins.
    /// </summary>
    internal enum ToolResults
    {
        IncorrectPlatform = -3,
        Expired = -2,
        BadCommandLine = -1,
        Default = 0,
        ItemsFound = 1,
        ItemsRemoved = 2,
        CachedMsiMissing = 3,
        MsiMismatch = 4,
        RebootRequired = 5,
        StepFailed = 6,
    }
}
