/*
 * xUnit tests for the cached-MSI, advertised-product, parent-trusted and reboot actions. The
 * constructor resets MachineState and adds an installed and an advertised product, keeping the
 * paths of their cached MSI files. Most tests run the tool through ProgramTests.Run and check its
 * exit code and output. The trusted test instead calls ToolOptions.ProcessCmdLine with
 * isParentTrusted set to true and passes the result to CleanupSteps.DoActions, because the command
 * line accepts those switches only in that case.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

using ElvoNia.AgentCleanupTool;

using Microsoft.Win32;

using Xunit;

namespace IxvaLor.Tests
{
    /// <summary>
    /// The cached MSI, advertised, trusted-only and reboot actions.
    /// </summary>
    public class ActionTests
    {
        /// <summary>
        /// Paths returned by AddProduct, which the CheckMSI output reports as each product's cached
        /// MSI; the tests delete them to make a cached MSI missing.
        /// </summary>
        private readonly string installedMsi;
        private readonly string advertisedMsi;

        public ActionTests()
        {
            MachineState.Reset();
            this.installedMsi = MachineState.AddProduct(MachineState.Installed, 5);
            this.advertisedMsi = MachineState.AddProduct(MachineState.Advertised, 5);
        }

        /// <summary>
        /// For the code {6F1C2A10-4B3E-4D5A-9C7E-1A2B3C4D5E01}, ToRegistry gives the key name
        /// 01A2C1F6E3B4A5D4C9E7A1B2C3D4E510.
        /// </summary>
        private static string ProductsKey(AgentVersionInfo agent) => @"Installer\Products\" + agent.ProductCode.ToRegistry();

        [Fact]
        public void CheckMsiReportsPresentAndMissingCachedMsiFiles()
        {
            var (code, output) = ProgramTests.Run("/CheckMSI");
            Assert.Equal((int)ToolResults.Default, code);
            Assert.Contains("Cached MSI of {6F1C2A10-4B3E-4D5A-9C7E-1A2B3C4D5E01} is present: " + this.installedMsi, output);
            Assert.Contains("Cached MSI of {6F1C2A10-4B3E-4D5A-9C7E-1A2B3C4D5E02} is present", output);

            // Removing only the advertised product's file turns the exit code from Default into
            // CachedMsiMissing.
            File.Delete(this.advertisedMsi);
            (code, output) = ProgramTests.Run("/CheckMSI");
            Assert.Equal((int)ToolResults.CachedMsiMissing, code);
            Assert.Contains("Cached MSI of {6F1C2A10-4B3E-4D5A-9C7E-1A2B3C4D5E02} is missing: " + this.advertisedMsi, output);
        }

        [Fact]
        public void FixMsiRestoresFromTheFolderOrTheCurrentDirectory()
        {
            string source = Path.Combine(MachineState.Root, "share");
            Directory.CreateDirectory(source);
            File.Delete(this.installedMsi);

            // The source folder is still empty here, so the fix fails and the output names the
            // file it looked for in that folder.
            var (code, output) = ProgramTests.Run("/FixMSI=" + source);
            Assert.Equal((int)ToolResults.CachedMsiMissing, code);
            Assert.Contains("Could not fix cached MSI of {6F1C2A10-4B3E-4D5A-9C7E-1A2B3C4D5E01}: " + Path.Combine(source, "agent-3.1.0.msi") + " not found", output);

            File.WriteAllText(Path.Combine(source, "agent-3.1.0.msi"), "from share");
            (code, output) = ProgramTests.Run("/FixMSI=" + source);
            Assert.Equal((int)ToolResults.Default, code);
            // The cached MSI now holds the share's text, which shows the file was copied from the
            // folder.
            Assert.Equal("from share", File.ReadAllText(this.installedMsi));

            File.Delete(this.installedMsi);
            // The current directory is shared by the whole test process and feeds the ToolOptions
            // path defaults, so the finally block restores it even if the run throws.
            string currentDirectory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = source;
            try
            {
                (code, output) = ProgramTests.Run("/FixMSI");
            }
            finally
            {
                Environment.CurrentDirectory = currentDirectory;
            }

            Assert.Equal((int)ToolResults.Default, code);
            Assert.True(File.Exists(this.installedMsi));
        }

        [Fact]
        public void CleanupAdvertisedOnlyRemovesTheAdvertisedProductsRecords()
        {
            MachineState.Reset();
            MachineState.AddProduct(MachineState.Installed, 5);
            MachineState.AddProduct(MachineState.Advertised, 1);

            var (code, output) = ProgramTests.Run("/CleanupAdvertisedOnly");

            Assert.Equal((int)ToolResults.ItemsRemoved, code);
            Assert.False(MachineState.KeyExists(Registry.ClassesRoot, ProductsKey(MachineState.Advertised)));
            Assert.True(MachineState.KeyExists(Registry.ClassesRoot, ProductsKey(MachineState.Installed)));
        }

        [Fact]
        public void TrustedDetectAdvertisedReportsAndStopServiceStopsWithoutRemoving()
        {
            MachineState.Reset();
            MachineState.AddProduct(MachineState.Advertised, 1);
            MachineState.AddLeftovers();
            var processes = MachineState.StartProcesses();

            // Detect runs before StopService, so its ItemsFound result and the kept Products key
            // show that detection changes nothing. StopService must then end the processes, within
            // 5000 ms each, but keep the service key.
            ToolResults detected = new CleanupSteps().DoActions(ToolOptions.ProcessCmdLine(new[] { "/DetectAdvertisedOnly" }, true));
            ToolResults stopped = new CleanupSteps().DoActions(ToolOptions.ProcessCmdLine(new[] { "/StopService" }, true));

            Assert.Equal(ToolResults.ItemsFound, detected);
            Assert.True(MachineState.KeyExists(Registry.ClassesRoot, ProductsKey(MachineState.Advertised)));
            Assert.Equal(ToolResults.ItemsRemoved, stopped);
            Assert.All(processes, process => Assert.True(process.WaitForExit(5000)));
            Assert.True(MachineState.KeyExists(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\feAgentSvc"));
        }

        [Fact]
        public void RebootRunsShutdownOnlyWhenACleanupNeedsIt()
        {
            string shutdownLog = Path.Combine(MachineState.Root, "shutdown.log");
            // The test reads this file to learn whether shutdown ran and with which arguments.
            Environment.SetEnvironmentVariable("IXVALOR_SHUTDOWN_LOG", shutdownLog);
            MachineState.AddLeftovers();
            string lockedFile = Environment.ExpandEnvironmentVariables(AgentCleanupInfo.Files[0]);

            var (code, _) = ProgramTests.Run("/Cleanup", "/Run=File", "/Reboot", "/RebootTime=30", "/RebootMsg=\"bye\"");
            Assert.Equal((int)ToolResults.ItemsRemoved, code);
            // With /Reboot but nothing left behind, the cleanup returns ItemsRemoved and shutdown
            // never runs.
            Assert.False(File.Exists(shutdownLog));

            MachineState.AddLeftovers();
            // chattr +i marks the file immutable, so deleting it fails and the cleanup returns
            // RebootRequired. The finally block clears the flag so later resets can delete the
            // file.
            Process.Start("chattr", "+i " + lockedFile).WaitForExit();
            try
            {
                (code, _) = ProgramTests.Run("/Cleanup", "/Run=File", "/Reboot", "/RebootForce", "/RebootTime=30", "/RebootMsg=\"bye\"");
            }
            finally
            {
                Process.Start("chattr", "-i " + lockedFile).WaitForExit();
            }

            Assert.Equal((int)ToolResults.RebootRequired, code);
            // /RebootTime=30 gives "/t 30", and the message "bye" arrives with its quotes trimmed
            // by ProcessCmdLine. "/f" appears in this run, which adds /RebootForce.
            Assert.Equal(new[] { "/r /t 30 /c bye /f" }, File.ReadAllLines(shutdownLog));
        }
    }
}
