/*
 * Turns the command-line arguments into one ToolOptions instance. Each argument is cut at its
 * first '=' into a switch name, which is lowercased so matching ignores case, and a value with
 * surrounding double quotes trimmed. Action switches set ActionToDo, and at most one may appear;
 * every other switch sets an option, and list switches add to their lists each time they are
 * repeated. List values are comma-separated and become MsiGuid codes, canonical step names or
 * plain strings, while number values must be non-negative integers. An unknown switch or a bad
 * value throws ArgumentException, so the caller gets either a full result or none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElvoNia.AgentCleanupTool
{
    /// <summary>
    /// The command line: one action and its options. Switch names are case-insensitive.
    /// </summary>
    internal class ToolOptions
    {
        /// <summary>
        /// The step names, in order of execution, as /XHelp lists them and /Run and /Skip take them.
        /// </summary>
        internal static readonly string[] StepNames =
        {
            "MsiApi", "MsiReg", "Winsock", "COM", "SCM", "Process", "Startup", "SecCat", "ETL", "AV", "Registry", "File", "Folder", "Job",
        };

        internal const string DefaultLogFilename = "IxvaLor.log";

        /// <summary>
        /// A run has exactly one of these values: the one set by the single action switch, or
        /// ShowHelp when no action switch is given.
        /// </summary>
        internal enum ToolAction
        {
            ShowHelp,
            ShowXHelp,
            ShowVersions,
            ShowResults,
            Detect,
            Cleanup,
            Remove,
            CheckMSI,
            FixMSI,
            StopService,
            CleanupAdvertisedInstallations,
            DetectAdvertisedInstallations,
            ConvertGuid,
            ConvertReg,
        }

        /// <summary>
        /// Stays ShowHelp when the arguments hold only option switches, or none at all.
        /// </summary>
        internal ToolAction ActionToDo { get; private set; } = ToolAction.ShowHelp;

        /// <summary>
        /// Each item may be written in braces or in packed registry form, since the MsiGuid
        /// constructor accepts either form.
        /// </summary>
        internal List<MsiGuid> ConvertItems { get; } = new List<MsiGuid>();

        internal List<MsiGuid> ProductCodes { get; } = new List<MsiGuid>();

        internal List<MsiGuid> UpgradeCodes { get; } = new List<MsiGuid>();

        internal List<string> ProgramFolders { get; } = new List<string>();

        /// <summary>
        /// Both step lists hold the spelling used in StepNames, not the typed one, so later
        /// comparisons can be exact; duplicates are kept.
        /// </summary>
        internal List<string> SkipSteps { get; } = new List<string>();

        internal List<string> RunSteps { get; } = new List<string>();

        /// <summary>
        /// Gets the folder given with /FixMSI=, or null for the current directory.
        /// </summary>
        internal string FixMsiPath { get; private set; }

        internal bool Reboot { get; private set; }

        internal bool RebootForce { get; private set; }

        internal string RebootMessage { get; private set; }

        internal int RebootTime { get; private set; }

        /// <summary>
        /// Gets the seconds to wait for services, drivers and processes to stop.
        /// </summary>
        internal int Timeout { get; private set; } = 30;

        internal bool NoRemoveEmptyParent { get; private set; }

        internal string TraceFilename { get; private set; } = "IxvaLor.trace.log";

        /// <summary>
        /// These defaults read Environment.CurrentDirectory when the instance is built, so a later
        /// change of the current directory does not move the files.
        /// </summary>
        internal string TraceFileDirectory { get; private set; } = Environment.CurrentDirectory;

        internal bool TraceFileEnabled { get; private set; }

        internal string LogFilename { get; private set; } = DefaultLogFilename;

        internal string LogFileDirectory { get; private set; } = Environment.CurrentDirectory;

        internal LogOutputLevels LogFileLevel { get; private set; } = LogOutputLevels.Normal;

        internal bool LogFileEnabled { get; private set; }

        /// <summary>
        /// Reads the command line.
        /// </summary>
        /// <param name="args">The arguments.</param>
        /// <param name="isParentTrusted">Whether the hidden actions may be used.</param>
        /// <exception cref="ArgumentException">An argument is unknown or its value is bad.</exception>
        internal static ToolOptions ProcessCmdLine(string[] args, bool isParentTrusted)
        {
            var options = new ToolOptions();
            // Kept apart from ActionToDo because ShowHelp is both the default and an action of its
            // own, so "/? /Detect" must still count as two actions.
            bool actionGiven = false;

            foreach (string arg in args)
            {
                int equals = arg.IndexOf('=');
                // Only the first '=' splits, so "/Log=C:\a=b.log" gives the value "C:\a=b.log";
                // only the name is lowercased, so values keep their case.
                string name = (equals < 0 ? arg : arg.Substring(0, equals)).ToLowerInvariant();
                // The value is null when there is no '=' and empty for "/X=". Later steps treat
                // both the same: empty list values and unparsable numbers throw, and /RebootMsg
                // simply takes the value as it is.
                string value = equals < 0 ? null : arg.Substring(equals + 1).Trim('"');

                ToolAction? action = null;
                switch (name)
                {
                    case "/?": action = ToolAction.ShowHelp; break;
                    case "/xhelp": action = ToolAction.ShowXHelp; break;
                    case "/versions": action = ToolAction.ShowVersions; break;
                    case "/results": action = ToolAction.ShowResults; break;
                    case "/detect": action = ToolAction.Detect; break;
                    case "/cleanup": action = ToolAction.Cleanup; break;
                    case "/remove": action = ToolAction.Remove; break;
                    case "/cleanupadvertisedonly": action = ToolAction.CleanupAdvertisedInstallations; break;
                    case "/checkmsi": action = ToolAction.CheckMSI; break;
                    case "/fixmsi":
                        action = ToolAction.FixMSI;
                        // Both "/FixMSI" and "/FixMSI=" leave the path null.
                        options.FixMsiPath = string.IsNullOrEmpty(value) ? null : value;
                        break;
                    case "/convertguid":
                    case "/convertreg":
                        action = name == "/convertguid" ? ToolAction.ConvertGuid : ToolAction.ConvertReg;
                        options.ConvertItems.AddRange(ParseCodes(arg, value));
                        break;
                    // When isParentTrusted is false these cases do not match and the argument
                    // reaches the default branch, so an untrusted caller gets the same "Unknown
                    // argument" error as for a misspelt switch.
                    case "/stopservice" when isParentTrusted: action = ToolAction.StopService; break;
                    case "/detectadvertisedonly" when isParentTrusted: action = ToolAction.DetectAdvertisedInstallations; break;
                    case "/quiet": options.LogFileLevel = LogOutputLevels.Quiet; break;
                    case "/verbose": options.LogFileLevel = LogOutputLevels.Verbose; break;
                    case "/log":
                        options.LogFileEnabled = true;
                        if (!string.IsNullOrEmpty(value))
                        {
                            // A relative path is resolved against the current directory:
                            // "/Log=logs\run.log" run from C:\work gives the directory
                            // C:\work\logs and the file name run.log. A bare /Log keeps the
                            // default directory and file name.
                            string path = Path.GetFullPath(value);
                            options.LogFileDirectory = Path.GetDirectoryName(path);
                            options.LogFilename = Path.GetFileName(path);
                        }

                        break;
                    case "/productcodes": options.ProductCodes.AddRange(ParseCodes(arg, value)); break;
                    case "/upgradecodes": options.UpgradeCodes.AddRange(ParseCodes(arg, value)); break;
                    case "/programfolders": options.ProgramFolders.AddRange(SplitList(arg, value)); break;
                    case "/skip": options.SkipSteps.AddRange(ParseSteps(arg, value)); break;
                    case "/run": options.RunSteps.AddRange(ParseSteps(arg, value)); break;
                    case "/reboot": options.Reboot = true; break;
                    case "/rebootforce": options.RebootForce = true; break;
                    case "/rebootmsg": options.RebootMessage = value; break;
                    case "/reboottime": options.RebootTime = ParseNumber(arg, value); break;
                    case "/timeout": options.Timeout = ParseNumber(arg, value); break;
                    case "/noremoveemptyparent": options.NoRemoveEmptyParent = true; break;
                    default: throw new ArgumentException($"Unknown argument: '{arg}'.");
                }

                if (action.HasValue)
                {
                    // Repeating the same action, as in "/Detect /Detect", also throws.
                    if (actionGiven)
                    {
                        throw new ArgumentException($"Only one action may be given: '{arg}'.");
                    }

                    actionGiven = true;
                    options.ActionToDo = action.Value;
                }
            }

            return options;
        }

        private static IEnumerable<string> SplitList(string arg, string value)
        {
            // RemoveEmptyEntries drops the gap in "a,,b" but keeps " ", which is trimmed to ""
            // below. That empty item then fails as a code in MsiGuid or as an unknown step.
            string[] items = (value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (items.Length == 0)
            {
                throw new ArgumentException($"A value is needed: '{arg}'.");
            }

            // The check above runs as soon as this method is called, while the Select trim runs
            // only when the caller enumerates the result.
            return items.Select(item => item.Trim());
        }

        private static List<MsiGuid> ParseCodes(string arg, string value)
        {
            return SplitList(arg, value).Select(item => new MsiGuid(item)).ToList();
        }

        private static List<string> ParseSteps(string arg, string value)
        {
            var steps = new List<string>();
            foreach (string item in SplitList(arg, value))
            {
                // A case-insensitive lookup maps "msiapi" to "MsiApi"; a name not in StepNames
                // yields null and throws.
                string step = StepNames.FirstOrDefault(s => s.Equals(item, StringComparison.OrdinalIgnoreCase));
                steps.Add(step ?? throw new ArgumentException($"Unknown step '{item}' in '{arg}'."));
            }

            return steps;
        }

        private static int ParseNumber(string arg, string value)
        {
            // TryParse fails on a missing value, text, or a number beyond int range; "-1" parses
            // but is rejected, while "0" is accepted.
            if (!int.TryParse(value, out int number) || number < 0)
            {
                throw new ArgumentException($"A number is needed: '{arg}'.");
            }

            return number;
        }
    }
}
