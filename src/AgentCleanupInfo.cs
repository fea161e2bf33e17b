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
        /// Folders of the agent's jobs.
        /// </summary>
        internal static readonly List<string> JobFolders = new List<string>
        {
            Path.Combine("%ProgramData%", "Qualavo", "feAgent", "Jobs"),
            Path.Combine("%ProgramData%", "ElvoNia", "xAgent", "Jobs"),
        };

        /// <summary>
        /// Winsock namespace provider catalogs (HKLM); an entry whose LibraryPath lies in an agent
        /// folder is the agent's.
        /// </summary>
        internal static readonly string[] WinsockCatalogKeys =
        {
            @"SYSTEM\CurrentControlSet\Services\WinSock2\Parameters\NameSpace_Catalog5\Catalog_Entries",
            @"SYSTEM\CurrentControlSet\Services\WinSock2\Parameters\NameSpace_Catalog5\Catalog_Entries64",
        };

        /// <summary>
        /// The agent's COM classes, under HKCR\CLSID.
        /// </summary>
        internal static readonly string[] ComClsids = { "{7A3E0D51-2C4B-4F19-8D6E-5B1A9C2F0E31}", "{7A3E0D51-2C4B-4F19-8D6E-5B1A9C2F0E32}" };

        /// <summary>
        /// The agent's services and drivers, under HKLM\SYSTEM\CurrentControlSet\Services.
        /// </summary>
        internal static readonly string[] Services = { "feAgentSvc", "xAgentDrv" };

        /// <summary>
        /// The agent's process names, without ".exe".
        /// </summary>
        internal static readonly string[] Processes = { "feAgentUI", "xAgentTray" };

        internal static readonly string[] StartupRunKeys =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
        };

        /// <summary>
        /// The agent's value names under the Run keys.
        /// </summary>
        internal static readonly string[] StartupValues = { "feAgentUI", "xAgentTray" };

        internal static readonly string[] SecurityCatalogFiles =
        {
            Path.Combine("%SystemRoot%", "System32", "CatRoot", "{F750E6C3-38EE-11D1-85E5-00C04FC295EE}", "feAgent.cat"),
            Path.Combine("%SystemRoot%", "System32", "CatRoot", "{F750E6C3-38EE-11D1-85E5-00C04FC295EE}", "xAgentDrv.cat"),
        };

        internal static readonly string[] EtlFiles =
        {
            Path.Combine("%SystemRoot%", "System32", "LogFiles", "WMI", "feAgent.etl"),
            Path.Combine("%SystemRoot%", "System32", "LogFiles", "WMI", "xAgent.etl"),
        };

        /// <summary>
        /// The agent's malware protection registrations (HKLM).
        /// </summary>
        internal static readonly string[] MalwareProtectionKeys =
        {
            @"SOFTWARE\Microsoft\Security Center\Provider\Av\{7A3E0D51-2C4B-4F19-8D6E-5B1A9C2F0E40}",
            @"SOFTWARE\Qualavo\MalwareProtection",
        };

        /// <summary>
        /// The agent's own keys (HKLM).
        /// </summary>
        internal static readonly string[] RegistryKeys = { @"SOFTWARE\Qualavo\feAgent", @"SOFTWARE\ElvoNia\xAgent" };

        internal static readonly string[] Files =
        {
            Path.Combine("%SystemRoot%", "System32", "drivers", "xAgentDrv.sys"),
            Path.Combine("%SystemRoot%", "System32", "feAgentHook.dll"),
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
