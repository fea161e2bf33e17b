using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography.X509Certificates;

namespace ElvoNia.AgentCleanupTool.Helpers
{
    /// <summary>
    /// Tells whether the tool was started by one of the agent's own signed programs.
    /// </summary>
    internal static class ParentProcessHelper
    {
        /// <summary>
        /// Checks that the parent process has one of the given names and is signed with a
        /// certificate whose SHA-1 hash is one of the given ones.
        /// </summary>
        /// <returns>true only when both match; false when it cannot tell.</returns>
        internal static bool CheckIfParentIsAllowed(string[] allowedNames, string[] allowedCertHashes)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                Logging.TraceWriteLine("Parent check: not Windows, parent not trusted.");
                return false;
            }

            try
            {
                int processId = Process.GetCurrentProcess().Id;
                uint parentId;
                using (var searcher = new ManagementObjectSearcher($"SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {processId}"))
                {
                    parentId = (uint)searcher.Get().Cast<ManagementObject>().Single()["ParentProcessId"];
                }

                string parentPath = Process.GetProcessById((int)parentId).MainModule.FileName;
                if (!allowedNames.Contains(Path.GetFileName(parentPath), StringComparer.OrdinalIgnoreCase))
                {
                    return false;
                }

                using (var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(parentPath)))
                {
                    return allowedCertHashes.Contains(certificate.Thumbprint, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                Logging.TraceWriteLine("Parent check failed: " + ex.Message);
                return false;
            }
        }
    }
}
