/*
 * Entry point of a command-line tool that checks how it was launched, parses its arguments and
 * applies the logging settings from them. It then refuses to run if the build has expired or the
 * process bitness is wrong, and finally dispatches the chosen action. Detection, cleanup and MSI
 * actions go to CleanupSteps, whose result becomes the process exit code. Help, version,
 * result-code and GUID conversion actions print straight through Logging. Main always closes the
 * log files after ToolMain returns, whichever path ToolMain took.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using ElvoNia.AgentCleanupTool.Helpers;


namespace ElvoNia.AgentCleanupTool
{
    public static class Program
    {
        /// <summary>
        /// Prints the basic help text; DisplayXHelp is the longer variant with the extra actions,
        /// step control and additional item options.
        /// </summary>
        private static void DisplayHelp()
        {
            PrintHelpLine("IxvaLor.exe [action] [options]");
            PrintHelpLine();
            PrintHelpLine(" === Actions ===");
            PrintHelpLine("/Remove", "Run removal of Agent.");
            PrintHelpLine("/Cleanup", "Run cleanup.");
            PrintHelpLine("/CleanupAdvertisedOnly", "Run cleanup of Advertised installations only.");
            PrintHelpLine("/Detect", "Run detection.");
            PrintHelpLine("/CheckMSI", "Check for missing cached MSI.");
            PrintHelpLine("/FixMSI[=<Msi Path>]", "Fix missing cached MSI.");
            // An empty first part is padded to 30 spaces, so this line reads as an indented
            // continuation of the /FixMSI description above it.
            PrintHelpLine(string.Empty, "If <Msi Path> is not specified, tool will look in");
            PrintHelpLine(string.Empty, "current directory for any missing Msi files.");
            PrintHelpLine();
            PrintHelpLine(" === Options ===");
            PrintHelpLine("Output:");
            PrintHelpLine("/Quiet", "Minimal output.");
            PrintHelpLine("/Verbose", "Verbose output.");
            PrintHelpLine("/Log[=FileName]", "Output log file. If no filename is specified, " +
                                             "output to default name in current directory.");
            PrintHelpLine();
            PrintHelpLine("Reboot options:");
            PrintHelpLine("/Reboot", "Reboot if needed as part of cleanup.");
            PrintHelpLine("/RebootForce", "Force applications to close on reboot.");
            PrintHelpLine("/RebootMsg=\"Message\"", "Display specified message to users on reboot.");
            PrintHelpLine("/RebootTime=", "Time to wait prior to rebooting.");
            PrintHelpLine();
            PrintHelpLine("Misc options:");
            PrintHelpLine("/Timeout=", "Timeout in seconds to wait for services/drivers/processes to stop.");
            PrintHelpLine("/NoRemoveEmptyParent", "Do not remove empty installation parent folder.");
            PrintHelpLine();
            PrintHelpLine("Examples:");
            PrintHelpLine("IxvaLor.exe /detect /verbose");
            PrintHelpLine("Runs a detection with verbose output");
            PrintHelpLine();
            PrintHelpLine("IxvaLor.exe /cleanup /quiet");
            PrintHelpLine("Runs a cleanup with minimal output");
            PrintHelpLine();
            PrintHelpLine("IxvaLor.exe /cleanup /timeout=60");
            PrintHelpLine("Runs a cleanup waiting a max of 60 seconds for the services to stop.");
            PrintHelpLine();
            // In the source the doubled backslashes are escapes, so the printed example begins
            // with two backslashes as a UNC share path.
            PrintHelpLine("IxvaLor.exe /fixmsi=\\\\Server\\Share\\ElvoNia /quiet");
            PrintHelpLine("Fixes any missing cached Agent Msi files from the folder 'ElvoNia' on");
            PrintHelpLine("the share 'Share' on server 'Server'.");
        }

        /// <summary>
        /// Extended help, also listing GUID conversion, extra product, upgrade and folder codes,
        /// and the /Skip and /Run names of the cleanup steps.
        /// </summary>
        private static void DisplayXHelp()
        {
            PrintHelpLine("IxvaLor.exe [action] [options]");
            PrintHelpLine();
            PrintHelpLine(" === Actions ===");
            PrintHelpLine("/Remove", "Run removal of Agent.");
            PrintHelpLine("/Cleanup", "Run cleanup.");
            PrintHelpLine("/CleanupAdvertisedOnly", "Run cleanup of Advertised installations only.");
            PrintHelpLine("/Detect", "Run detection.");
            PrintHelpLine("/CheckMSI", "Check for missing cached MSI.");
            PrintHelpLine("/FixMSI[=<Msi Path>]", "Fix missing cached MSI.");
            PrintHelpLine(string.Empty, "If <Msi Source Path> is not specified, tool will look in");
            PrintHelpLine(string.Empty, "current directory for any missing Msi files.");
            PrintHelpLine("/ConvertGuid=", "Convert Msi registry code to a GUID");
            PrintHelpLine("/ConvertReg=", "Convert Msi GUID to a registry code");
            PrintHelpLine();
            PrintHelpLine(" === Options ===");
            PrintHelpLine("Output:");
            PrintHelpLine("/Quiet", "Minimal output.");
            PrintHelpLine("/Verbose", "Verbose output.");
            PrintHelpLine("/Log[=FileName]", "Output log file. If no filename is specified output to default " +
                                             "name in current directory.");
            PrintHelpLine();
            PrintHelpLine("Additional items:");
            PrintHelpLine("/ProductCodes={GUID1},{GUID2},...");
            PrintHelpLine(string.Empty, "Additional ProductCodes to look for");
            PrintHelpLine("/UpgradeCodes={GUID1},{GUID2},...");
            PrintHelpLine(string.Empty, "Additional UpgradeCodes to look for");
            PrintHelpLine("/ProgramFolders=", "Path to installation folder");
            PrintHelpLine(string.Empty, "Additional installation folders to look for");
            PrintHelpLine();
            PrintHelpLine("Step control:");
            PrintHelpLine("/Skip=", "Comma separated list of steps to skip");
            PrintHelpLine("/Run=", "Comma separated list of steps to run");
            PrintHelpLine();
            // These step names are what /Skip= and /Run= take, as the examples below show with
            // MsiApi, Registry, Job and AV.
            PrintHelpLine("Steps(in order of execution):");
            PrintHelpLine("MsiApi", "Windows Installer API items");
            PrintHelpLine("MsiReg", "Windows Installer registry items");
            PrintHelpLine("Winsock", "Winsock NSP items");
            PrintHelpLine("COM", "COM object items");
            PrintHelpLine("SCM", "Service Control Manager items(services/drivers)");
            PrintHelpLine("Process", "Processes");
            PrintHelpLine("Startup", "Startup items");
            PrintHelpLine("SecCat", "Security catalog items");
            PrintHelpLine("ETL", "ETL file items");
            PrintHelpLine("AV", "MalwareProtection items");
            PrintHelpLine("Registry", "Registry items");
            PrintHelpLine("File", "File items");
            PrintHelpLine("Folder", "Folder items");
            PrintHelpLine("Job", "Job folder items");
            PrintHelpLine();
            PrintHelpLine("Reboot options:");
            PrintHelpLine("/Reboot", "Reboot if needed as part of cleanup.");
            PrintHelpLine("/RebootForce", "Force applications to close on reboot.");
            PrintHelpLine("/RebootMsg=\"Message\"", "Display specified message to users on reboot.");
            PrintHelpLine("/RebootTime=", "Time to wait prior to rebooting.");
            PrintHelpLine();
            PrintHelpLine("Misc options:");
            PrintHelpLine("/Timeout=", "Timeout in seconds to wait for services/drivers/processes to stop.");
            PrintHelpLine("/NoRemoveEmptyParent", "Do not remove empty installation parent folder.");
            PrintHelpLine();
            PrintHelpLine("Examples:");
            PrintHelpLine("IxvaLor.exe /run=MsiApi,Registry /detect /verbose");
            PrintHelpLine("Runs a detection using MsiApi and Registry with verbose output");
            PrintHelpLine();
            PrintHelpLine("IxvaLor.exe /cleanup /skip=Job,AV /quiet");
            PrintHelpLine("Runs a cleanup skipping Job Folders and AV items with minimal output");
            PrintHelpLine();
            PrintHelpLine("IxvaLor.exe /cleanup /timeout=60");
            PrintHelpLine("Runs a cleanup waiting a max of 60 seconds for the services to stop");
        }

        /// <summary>
        /// With no argument it writes an empty line, which is how the help text gets its blank
        /// separator lines.
        /// </summary>
        private static void PrintHelpLine(string line = "")
        {
            Logging.LogWriteLine(line, LogOutputLevels.Quiet, true);
        }

        /// <summary>
        /// The first part is left-aligned and padded to 30 characters, and the second is
        /// right-aligned to a minimum width of 10. For example, "/Quiet" becomes "/Quiet" plus 24
        /// spaces, and "Minimal output." (15 characters) is longer than 10, so it is added
        /// unpadded.
        /// </summary>
        private static void PrintHelpLine(string firstPart, string secondPart)
        {
            Logging.LogWriteLine($"{firstPart,-30}{secondPart,10}", LogOutputLevels.Quiet, true);
        }

        /// <summary>
        /// The ?. stops the whole chain when there is no entry assembly, so the result is null
        /// rather than an exception. The string concatenation in the banner then shows nothing in
        /// its place.
        /// </summary>
        private static string GetVersionString()
        {
            return Assembly.GetEntryAssembly()?.GetName().Version.ToString();
        }

        /// <summary>
        /// Prints a fixed-width table of the known agent versions, with columns of 12, 42 and 42
        /// characters. Each product code is shown both as-is and in the registry form produced by
        /// ToRegistry.
        /// </summary>
        private static void ShowVersions()
        {
            Logging.LogWriteLine($"{"Version",-12}{"ProductCode",-42}{"RegistryCode",-42}",
                                 LogOutputLevels.Quiet, true);
            foreach (var info in AgentCleanupInfo.AgentVersions)
            {
                Logging.LogWriteLine(
                    $"{info.AgentVersion,-12}{info.ProductCode,-42}{info.ProductCode.ToRegistry(),-42}",
                    LogOutputLevels.Quiet, true);
            }
        }

        /// <summary>
        /// Lists the names and numeric values of the tool's result codes, one per line, separated
        /// by tabs.
        /// </summary>
        private static void ShowResults()
        {
            Logging.LogWriteLine("Value\t\t\tName", LogOutputLevels.Quiet, true);
            foreach (ToolResults result in Enum.GetValues(typeof(ToolResults)))
            {
                // Members whose numeric value is zero or negative are left out of the listing.
                if ((int)result > 0)
                {
                    Logging.LogWriteLine($"{(int)result}\t\t\t{Enum.GetName(typeof(ToolResults), result)}",
                                         LogOutputLevels.Quiet, true);
                }
            }
        }

        /// <summary>
        /// The ToolResults value from ToolMain is cast to int and becomes the process exit code.
        /// </summary>
        private static int Main(string[] args)
        {
            var result = ToolMain(args);

            Logging.TraceWriteLine($"Returning {(int)result}", false);
            // Closing comes after the trace line so that the returned value is still written
            // before the files are shut.
            Logging.CloseFiles();

            return (int)result;
        }

        /// <summary>
        /// Order matters here. Trust is checked before parsing because parsing depends on it, and
        /// logging is configured before the expiry and platform checks so their messages follow the
        /// requested log settings. Actions run only after every check has passed.
        /// </summary>
        private static ToolResults ToolMain(string[] args)
        {
            ToolOptions options;
            // Stays Default unless a CleanupSteps action runs, so help, version and conversion
            // actions exit with Default.
            var        returnCode = ToolResults.Default;

            // build an expire date
            var buildExpires  = new DateTime(Builtin.CompileTime).AddDays(28).Date;
            // The result is passed into the command line parser and also decides whether the
            // expiry check and expiry notice apply at all.
            var isParentTrused =
                ParentProcessHelper.CheckIfParentIsAllowed(AgentCleanupInfo.ParentProcesses, AgentCleanupInfo.ParentProcessesCertHashes);
            // Get the command line args
            try
            {
                // An ArgumentException from parsing ends the run with BadCommandLine. The message
                // is printed before any logging options from the command line have been applied.
                options = ToolOptions.ProcessCmdLine(args, isParentTrused);
            }
            catch (ArgumentException ex)
            {
                Logging.LogWriteLine(ex.Message, LogOutputLevels.Quiet, true);
                return ToolResults.BadCommandLine;
            }

            // Create logging files
            SetLoggingOptions(options);

            // Only runs launched from a non-trusted parent expire. The limit is midnight at the
            // start of the 28th day after the build; for example, a build made at 15:00 on day D
            // stops working once day D+28 begins.
            if (!isParentTrused && DateTime.Now > buildExpires)
            {
                Logging.LogWriteLine($"This version expired on {buildExpires:yyyy-MM-dd}.", LogOutputLevels.Quiet, true);
                Logging.LogWriteLine(LogOutputLevels.Quiet, true);
                return ToolResults.Expired;
            }

            TraceStartup();

            // Only a 32-bit process on a 64-bit OS is rejected. A 32-bit process on a 32-bit OS
            // passes this check.
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                Logging.LogWriteLine("This must be run as a 64-bit process on a 64-bit OS.",
                                     LogOutputLevels.Quiet, true);
                Logging.LogWriteLine(LogOutputLevels.Quiet, true);
                return ToolResults.IncorrectPlatform;
            }

            Logging.LogWriteLine("*******************************************************************************", LogOutputLevels.Quiet, true);
            Logging.LogWriteLine("                       BETA -- Qualavo prerelease version                      ", LogOutputLevels.Quiet, true);
            Logging.LogWriteLine("*******************************************************************************", LogOutputLevels.Quiet, true);
            Logging.LogWriteLine(LogOutputLevels.Quiet, true);
            Logging.LogWriteLine("IxvaLor " + GetVersionString() +
                                 " - Detects and cleans up Qualavo & ElvoNia feAgent & xAgent installations.", LogOutputLevels.Quiet, true);
            Logging.LogWriteLine("Copyright(C) 2020-2024 Qualavo", LogOutputLevels.Quiet, true);
            Logging.LogWriteLine(LogOutputLevels.Quiet, true);

            // Repeats the expiry date on every run from a non-trusted parent, so the user sees it
            // before it takes effect.
            if (!isParentTrused)
            {
                Logging.LogWriteLine($"This version will expire on {buildExpires:yyyy-MM-dd}.", LogOutputLevels.Quiet, true);
                Logging.LogWriteLine(LogOutputLevels.Quiet, true);
            }

            // Action values not named in any case fall through without output, and the method
            // returns Default.
            switch (options.ActionToDo)
            {
                case ToolOptions.ToolAction.Detect:
                case ToolOptions.ToolAction.Cleanup:
                case ToolOptions.ToolAction.Remove:
                case ToolOptions.ToolAction.CheckMSI:
                case ToolOptions.ToolAction.FixMSI:
                case ToolOptions.ToolAction.StopService:
                case ToolOptions.ToolAction.CleanupAdvertisedInstallations:
                case ToolOptions.ToolAction.DetectAdvertisedInstallations:
                    // All of these actions share one CleanupSteps pass, which picks the actual
                    // work from options, and its result is returned as the exit code.
                    var steps = new CleanupSteps();
                    returnCode = steps.DoActions(options);
                    break;
                case ToolOptions.ToolAction.ShowHelp:
                    DisplayHelp();
                    break;
                case ToolOptions.ToolAction.ShowXHelp:
                    DisplayXHelp();
                    break;
                case ToolOptions.ToolAction.ShowVersions:
                    ShowVersions();
                    break;
                case ToolOptions.ToolAction.ShowResults:
                    ShowResults();
                    break;
                // The items are printed unchanged, with only a label in front of each.
                case ToolOptions.ToolAction.ConvertGuid:
                    foreach (var guid in options.ConvertItems)
                    {
                        Logging.LogWriteLine($"Guid format: {guid}", LogOutputLevels.Quiet, false);
                    }
                    break;
                // Each item is printed after conversion by ToRegistry.
                case ToolOptions.ToolAction.ConvertReg:
                    foreach (var guid in options.ConvertItems)
                    {
                        Logging.LogWriteLine($"Registry format: {guid.ToRegistry()}", LogOutputLevels.Quiet, false);
                    }
                    break;
            }

            return returnCode;
        }

        /// <summary>
        /// Copies the trace file and log file settings from the parsed options onto the static
        /// Logging state. For each file, the name and directory are set before the enabled flag.
        /// </summary>
        private static void SetLoggingOptions(ToolOptions options)
        {
            Logging.TraceFilename = options.TraceFilename;
            Logging.TraceFileDirectory = options.TraceFileDirectory;
            Logging.TraceOutputEnabled = options.TraceFileEnabled;

            Logging.LogFilename = options.LogFilename;
            Logging.LogFileDirectory = options.LogFileDirectory;
            Logging.LoggingLevel = options.LogFileLevel;
            Logging.LogOutputEnabled = options.LogFileEnabled;
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are removed entirely when the
        /// TRACE symbol is not defined at compile time. That includes the call in ToolMain.
        /// </summary>
        [Conditional("TRACE")]
        private static void TraceStartup()
        {
            Logging.TraceWriteLine("User: " + Environment.UserDomainName + "\\" + Environment.UserName, false);
            Logging.TraceWriteLine("Computer: " + Environment.MachineName, false);
            Logging.TraceWriteLine($"OS Version: {Environment.OSVersion}", false);
            Logging.TraceWriteLine("CmdLine: " + Environment.CommandLine, false);
            Logging.TraceWriteLine($"There are {AgentCleanupInfo.AgentVersions.Count} versions detected/cleaned up by this version.", false);
            Logging.TraceWriteLine((Environment.Is64BitProcess ? "Running a 64-bit process " : "Running a 32-bit process ") +
                                   (Environment.Is64BitOperatingSystem ? "on a 64-bit OS" : "on a 32-bit OS"), false);
        }
    }
}
