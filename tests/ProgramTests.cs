/*
 * Runs the program's entry point as the command line would and checks exit codes and printed text.
 * It covers help, version and result listings, GUID conversion, rejected arguments, logging and
 * expiry. WorkFolder is shared with MachineState.
 */
using System;
using System.IO;
using System.Reflection;

using ElvoNia.AgentCleanupTool;

using Xunit;

namespace IxvaLor.Tests
{
    /// <summary>
    /// Runs the program's Main as the command line does and reads what it prints.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// The IXVALOR_TEST_WORK variable overrides the temp folder.
        /// </summary>
        internal static readonly string WorkFolder = Environment.GetEnvironmentVariable("IXVALOR_TEST_WORK") ?? Path.GetTempPath();

        internal static (int Code, string Output) Run(params string[] args)
        {
            // Main is found only if it is non-public and static.
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // The current writer is saved so the finally block restores it even when Main throws.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The boxed int from Main is unboxed, and the output is read once Main returns.
                return ((int)main.Invoke(null, new object[] { args }), output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void NoArgumentsAndQuestionMarkShowTheHelp()
        {
            // An empty argument list and /? give the same short help, which lacks the /ConvertGuid
            // line that /XHelp adds.
            foreach (var args in new[] { new string[0], new[] { "/?" } })
            {
                var (code, output) = Run(args);
                Assert.Equal(0, code);
                Assert.Contains("/FixMSI[=<Msi Path>]", output);
                Assert.DoesNotContain("/ConvertGuid=", output);
            }
        }

        [Fact]
        public void XHelpListsTheStepsAndItsExampleIsAccepted()
        {
            var (code, output) = Run("/XHelp");
            Assert.Equal(0, code);
            Assert.Contains("/ConvertGuid=", output);
            Assert.Contains("IxvaLor.exe /cleanup /skip=Job,AV /quiet", output);
            // The example shown in the help is parsed directly, and its skip list keeps its order.
            ToolOptions options = ToolOptions.ProcessCmdLine(new[] { "/cleanup", "/skip=Job,AV", "/quiet" }, false);
            Assert.Equal(new[] { "Job", "AV" }, options.SkipSteps);
        }

        [Fact]
        public void VersionsListsEachAgentVersionWithItsCodes()
        {
            var (code, output) = Run("/VERSIONS");
            Assert.Equal(0, code);
            // This row checks the column spacing of the version, its product code and its packed
            // form.
            Assert.Contains("3.1.0       {6F1C2A10-4B3E-4D5A-9C7E-1A2B3C4D5E01}    01A2C1F6E3B4A5D4C9E7A1B2C3D4E510", output);
            Assert.Contains("4.2.0", output);
        }

        [Fact]
        public void ResultsListsOnlyValuesAboveZero()
        {
            var (code, output) = Run("/Results");
            Assert.Equal(0, code);
            // The value is printed, then three tabs, then the name.
            Assert.Contains($"{(int)ToolResults.RebootRequired}\t\t\tRebootRequired", output);
            Assert.DoesNotContain("BadCommandLine", output);
            Assert.DoesNotContain("\tDefault", output);
        }

        [Fact]
        public void ConvertGuidAndConvertRegConvertBothWays()
        {
            // Two codes are separated by a comma. Lower-case input comes back in upper case.
            var (code, output) = Run("/ConvertGuid=01A2C1F6E3B4A5D4C9E7A1B2C3D4E510,{0e8d7c6b-5a49-4382-b1a0-f9e8d7c6b501}");
            Assert.Equal(0, code);
            Assert.Contains("Guid format: {6F1C2A10-4B3E-4D5A-9C7E-1A2B3C4D5E01}", output);
            Assert.Contains("Guid format: {0E8D7C6B-5A49-4382-B1A0-F9E8D7C6B501}", output);

            (code, output) = Run("/convertreg={6F1C2A10-4B3E-4D5A-9C7E-1A2B3C4D5E01},B6C7D8E094A528341B0A9F8E7D6C5B10");
            Assert.Equal(0, code);
            Assert.Contains("Registry format: 01A2C1F6E3B4A5D4C9E7A1B2C3D4E510", output);
            Assert.Contains("Registry format: B6C7D8E094A528341B0A9F8E7D6C5B10", output);
        }

        /// <summary>
        /// These cases cover malformed codes, an unknown switch, and switches or values the parser
        /// rejects.
        /// </summary>
        [Theory]
        [InlineData("/ConvertGuid=01A2C1F6E3B4A5D4C9E7A1B2C3D4E51")]
        [InlineData("/ConvertReg={6F1C2A10-4B3E-4D5A-9C7E-1A2B3C4D5E0X}")]
        [InlineData("/Unknown")]
        [InlineData("/Detect /Cleanup")]
        [InlineData("/Detect /Timeout=soon")]
        [InlineData("/Detect /Run=MsiApi,Jobs")]
        [InlineData("/StopService")]
        [InlineData("/DetectAdvertisedOnly")]
        public void BadArgumentsReturnBadCommandLine(string commandLine)
        {
            var (code, output) = Run(commandLine.Split(' '));
            Assert.Equal((int)ToolResults.BadCommandLine, code);
            Assert.DoesNotContain("BETA", output);
        }

        [Fact]
        public void LogWritesTheOutputToTheFile()
        {
            // File.Delete does not throw on a missing file but does on a missing folder, so the
            // folder is created first.
            string logFile = Path.Combine(WorkFolder, "versions.log");
            Directory.CreateDirectory(WorkFolder);
            File.Delete(logFile);
            var (code, output) = Run("/Versions", "/Log=" + logFile);
            Assert.Equal(0, code);
            string log = File.ReadAllText(logFile);
            Assert.Contains("{6F1C2A10-4B3E-4D5A-9C7E-1A2B3C4D5E02}", log);
            Assert.Contains("This version will expire on", log);
        }

        [Fact]
        public void AnOldBuildHasExpired()
        {
            // CompileTime is static and settable, so it is saved and restored in finally to keep
            // other tests unaffected.
            long compileTime = Builtin.CompileTime;
            Builtin.CompileTime = new DateTime(2020, 1, 1).Ticks;
            try
            {
                var (code, output) = Run("/Versions");
                Assert.Equal((int)ToolResults.Expired, code);
                Assert.Contains("This version expired on 2020-01-29.", output);
                // Once the build has expired, the version listing is not printed.
                Assert.DoesNotContain("3.1.0", output);
            }
            finally
            {
                Builtin.CompileTime = compileTime;
            }
        }
    }
}
