using System.Collections.Generic;
using System.IO;

namespace ElvoNia.AgentCleanupTool
{
    /// <summary>
    /// One released version of the agent and its Windows Installer codes.
    /// </summary>
    internal class AgentVersionInfo
    {
        internal AgentVersionInfo(string agentVersion, string productCode, string upgradeCode)
        {
            this.AgentVersion = agentVersion;
            this.ProductCode = new MsiGuid(productCode);
            this.UpgradeCode = new MsiGuid(upgradeCode);
        }

        internal string AgentVersion { get; }

        internal MsiGuid ProductCode { get; }

        internal MsiGuid UpgradeCode { get; }
    }

    /// <summary>
    /// What the tool looks for: the agent's versions, folders and the other items of each step.
    /// Folders keep their environment variables (%ProgramFiles%, ...) and are expanded when used.
    /// </summary>
    internal static class AgentCleanupInfo
    {
        internal static readonly List<AgentVersionInfo> AgentVersions = new List<AgentVersionInfo>
        {
            new AgentVersionInfo("3.1.0", "{6F1C2A10-4B3E-4D5A-9C7E-1A2B3C4D5E01}", "{0E8D7C6B-5A49-4382-B1A0-F9E8D7C6B501}"),
            new AgentVersionInfo("4.2.0", "{6F1C2A10-4B3E-4D5A-9C7E-1A2B3C4D5E02}", "{0E8D7C6B-5A49-4382-B1A0-F9E8D7C6B502}"),
        };

        internal static readonly List<string> AgentFolders = new List<string>
        {
            Path.Combine("%ProgramFiles%", "Qualavo", "feAgent"),
            Path.Combine("%ProgramFiles%", "ElvoNia", "xAgent"),
        };

        /// <summary>
        /// The programs that may start the tool as a trusted parent.
        /// </summary>
        internal static readonly string[] ParentProcesses = { "QualavoAgentService.exe", "xAgentUpdater.exe" };

        /// <summary>
        /// SHA-1 thumbprints of the certificates that a trusted parent must be signed with.
        /// </summary>
        internal static readonly string[] ParentProcessesCertHashes =
        {
            "3F9A1C0E5B7D2A4C6E8F0A1B3C5D7E9F1A2B4C6D",
        };
    }
}
