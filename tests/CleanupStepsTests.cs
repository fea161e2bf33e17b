/*
 * xUnit tests of the cleanup steps, run end to end through ProgramTests.Run. Before each test the
 * constructor rebuilds MachineState with two products and the leftovers, and starts the processes
 * the Process step looks for. FoundLines holds one line per name in ToolOptions.StepNames, and
 * AssertFound checks that exactly the expected steps printed theirs. Dispose kills any process
 * still running so none outlives its test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using ElvoNia.AgentCleanupTool;

using Microsoft.Win32;

using Xunit;

namespace IxvaLor.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test and calls Dispose after it, so every test starts
    /// from a fresh state.
    /// </summary>
    public class CleanupStepsTests : IDisposable
    {
        /// <summary>
        /// A line that each step prints for one of its items, by step name.
        /// </summary>
        private static readonly Dictionary<string, string> FoundLines = new Dictionary<string, string>
        {
            ["MsiApi"] = "Found Windows Installer product {6F1C2A10-4B3E-4D5A-9C7E-1A2B3C4D5E02}",
            ["MsiReg"] = "Found Windows Installer records of product {6F1C2A10-4B3E-4D5A-9C7E-1A2B3C4D5E01}",
            ["Winsock"] = @"Found Winsock provider HKLM\SYSTEM\CurrentControlSet\Services\WinSock2\Parameters\NameSpace_Catalog5\Catalog_Entries64\000000000003",
            ["COM"] = @"Found registry key HKCR\CLSID\{7A3E0D51-2C4B-4F19-8D6E-5B1A9C2F0E32}",
            ["SCM"] = "Found service xAgentDrv",
            ["Process"] = "Found process feAgentUI",
            ["Startup"] = @"Found startup value HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run\xAgentTray",
            ["SecCat"] = "xAgentDrv.cat",
            ["ETL"] = "feAgent.etl",
            ["AV"] = @"Found registry key HKLM\SOFTWARE\Qualavo\MalwareProtection",
            ["Registry"] = @"Found registry key HKLM\SOFTWARE\ElvoNia\xAgent",
            ["File"] = "feAgentHook.dll",
            ["Folder"] = "Found folder " + Path.Combine(MachineState.Root, "ProgramFiles", "Qualavo", "feAgent"),
            ["Job"] = "Found folder " + Path.Combine(MachineState.Root, "ProgramData", "ElvoNia", "xAgent", "Jobs"),
        };

        /// <summary>
        /// The tests check HasExited on these to see whether a run stopped them.
        /// </summary>
        private readonly List<Process> processes;

        public CleanupStepsTests()
        {
            MachineState.Reset();
            MachineState.AddProduct(MachineState.Installed, 5);
            MachineState.AddProduct(MachineState.Advertised, 5);
            MachineState.AddLeftovers();
            this.processes = MachineState.StartProcesses();
        }

        public void Dispose()
        {
            // Detect and Remove leave the processes running, so those tests need this cleanup;
            // processes that have already exited are passed over.
            foreach (Process process in this.processes.Where(process => !process.HasExited))
            {
                process.Kill();
            }
        }

        /// <summary>
        /// The folder the Folder step reports; its parent is removed too when left empty, unless
        /// /NoRemoveEmptyParent is given.
        /// </summary>
        private static string FeAgentFolder => Path.Combine(MachineState.Root, "ProgramFiles", "Qualavo", "feAgent");

        private static void AssertFound(string output, IEnumerable<string> steps)
        {
            foreach (string step in ToolOptions.StepNames)
            {
                // Each of the 14 step names is checked both ways. With steps {"COM"}, the COM line
                // must appear and the other 13 lines must not. The message carries the whole
                // output to help find the cause.
                Assert.True(output.Contains(FoundLines[step]) == steps.Contains(step), $"{step}: {FoundLines[step]}\n{output}");
            }
        }

        [Fact]
        public void DetectListsEveryItemAndChangesNothing()
        {
            // Snapshot of the product store, compared afterwards to prove Detect wrote nothing.
            string store = File.ReadAllText(MachineState.StorePath);

            var (code, output) = ProgramTests.Run("/Detect");

            Assert.Equal((int)ToolResults.ItemsFound, code);
            AssertFound(output, ToolOptions.StepNames);
            // Neither the unrelated Run value nor Winsock entry 000000000001 may be reported,
            // unlike entry 000000000003.
            Assert.DoesNotContain("OtherTool", output);
            Assert.DoesNotContain("000000000001", output);
            Assert.Equal(store, File.ReadAllText(MachineState.StorePath));
            Assert.True(Directory.Exists(FeAgentFolder));
            Assert.True(MachineState.KeyExists(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\xAgentDrv"));
            Assert.All(this.processes, process => Assert.False(process.HasExited));
        }

        [Fact]
        public void RunAndSkipSelectTheSteps()
        {
            // Lowercase "msiapi" is accepted because ParseSteps matches step names regardless of
            // case.
            var (code, output) = ProgramTests.Run("/Detect", "/Run=msiapi,Registry");

            Assert.Equal((int)ToolResults.ItemsFound, code);
            AssertFound(output, new[] { "MsiApi", "Registry" });

            (code, output) = ProgramTests.Run("/Detect", "/Run=Job,COM", "/Skip=Job");
            Assert.Equal((int)ToolResults.ItemsFound, code);
            AssertFound(output, new[] { "COM" });
        }

        [Fact]
        public void CleanupRemovesAllButTheSkippedSteps()
        {
            var (code, output) = ProgramTests.Run("/Cleanup", "/Skip=Job,AV");

            Assert.Equal((int)ToolResults.ItemsRemoved, code);
            Assert.Contains("Removed process xAgentTray", output);
            Assert.All(this.processes, process => Assert.True(process.WaitForExit(5000)));
            // The parent folder is gone as well, because removing the step's folder left it empty.
            Assert.False(Directory.Exists(Path.GetDirectoryName(FeAgentFolder)));

            (code, output) = ProgramTests.Run("/Detect");
            Assert.Equal((int)ToolResults.ItemsFound, code);
            // A second Detect still finds items only from the two skipped steps, and the Run key
            // keeps only the unrelated value.
            AssertFound(output, new[] { "Job", "AV" });
            using (RegistryKey run = Registry.LocalMachine.OpenSubKey(AgentCleanupInfo.StartupRunKeys[0]))
            {
                Assert.Equal(new[] { "OtherTool" }, run.GetValueNames());
            }
        }

        [Fact]
        public void NoRemoveEmptyParentKeepsTheParentFolder()
        {
            var (code, _) = ProgramTests.Run("/Cleanup", "/Run=Folder", "/NoRemoveEmptyParent");

            Assert.Equal((int)ToolResults.ItemsRemoved, code);
            Assert.False(Directory.Exists(FeAgentFolder));
            Assert.True(Directory.Exists(Path.GetDirectoryName(FeAgentFolder)));
        }

        [Fact]
        public void RemoveUninstallsTheProductsOnly()
        {
            var (code, output) = ProgramTests.Run("/Remove");

            Assert.Equal((int)ToolResults.ItemsRemoved, code);
            Assert.Contains("Removed Windows Installer product {6F1C2A10-4B3E-4D5A-9C7E-1A2B3C4D5E01}", output);
            // The store is emptied while the folder and processes remain, so Remove ran no other
            // step.
            Assert.Equal(string.Empty, File.ReadAllText(MachineState.StorePath));
            Assert.True(Directory.Exists(FeAgentFolder));
            Assert.All(this.processes, process => Assert.False(process.HasExited));
        }

        [Fact]
        public void QuietVerboseAndLogChangeTheOutput()
        {
            string logFile = Path.Combine(MachineState.Root, "detect.log");

            var (_, quiet) = ProgramTests.Run("/Detect", "/Quiet", "/Log=" + logFile);
            var (_, normal) = ProgramTests.Run("/Detect");
            var (_, verbose) = ProgramTests.Run("/Detect", "/Verbose");

            // Quiet hides the Found lines but still prints the result, and /Log also writes that
            // result to the given file. A line appears only when its level is at or below the
            // chosen level.
            Assert.DoesNotContain("Found ", quiet);
            Assert.Contains("Result: ItemsFound", quiet);
            Assert.Contains("Result: ItemsFound", File.ReadAllText(logFile));
            Assert.DoesNotContain("Checking", normal);
            Assert.Contains("Checking folder", verbose);
            Assert.Contains(FoundLines["Folder"], verbose);
        }

        [Fact]
        public void AFailingStepIsReportedAndTheNextStepsStillRun()
        {
            // Renaming every "LocalPackage=" entry makes the MsiApi step fail. Job still reports
            // its item, and the run exits with StepFailed (6), the highest code, above ItemsFound
            // (1).
            File.WriteAllText(MachineState.StorePath, File.ReadAllText(MachineState.StorePath).Replace("LocalPackage=", "Lost="));

            var (code, output) = ProgramTests.Run("/Detect", "/Run=MsiApi,Job");

            Assert.Equal((int)ToolResults.StepFailed, code);
            Assert.Contains("Step MsiApi failed", output);
            Assert.Contains(FoundLines["Job"], output);
        }
    }
}
