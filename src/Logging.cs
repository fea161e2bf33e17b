using System;
using System.IO;

namespace ElvoNia.AgentCleanupTool
{
    /// <summary>
    /// How much output is written; a line is written when its level is at or below the chosen one.
    /// </summary>
    internal enum LogOutputLevels
    {
        Quiet,
        Normal,
        Verbose,
    }

    /// <summary>
    /// Writes the tool's output to the console and, when enabled, to a log file, and trace lines to
    /// a trace file. File lines carry a timestamp unless the caller asks for none.
    /// </summary>
    internal static class Logging
    {
        private static StreamWriter logWriter;
        private static StreamWriter traceWriter;

        internal static string TraceFilename { get; set; }

        internal static string TraceFileDirectory { get; set; }

        internal static bool TraceOutputEnabled { get; set; }

        internal static string LogFilename { get; set; }

        internal static string LogFileDirectory { get; set; }

        internal static LogOutputLevels LoggingLevel { get; set; } = LogOutputLevels.Normal;

        internal static bool LogOutputEnabled { get; set; }

        /// <summary>
        /// Writes a line to the console and the log file when its level is enabled.
        /// </summary>
        /// <param name="message">The line.</param>
        /// <param name="level">The level the line belongs to.</param>
        /// <param name="noTimestamp">true to write the line to the files without a timestamp.</param>
        internal static void LogWriteLine(string message = "", LogOutputLevels level = LogOutputLevels.Normal, bool noTimestamp = false)
        {
            if (level > LoggingLevel)
            {
                return;
            }

            Console.WriteLine(message);
            if (LogOutputEnabled)
            {
                WriteToFile(ref logWriter, LogFileDirectory, LogFilename, message, noTimestamp);
            }

            TraceWriteLine(message, noTimestamp);
        }

        /// <summary>
        /// Writes an empty line.
        /// </summary>
        internal static void LogWriteLine(LogOutputLevels level, bool noTimestamp)
        {
            LogWriteLine(string.Empty, level, noTimestamp);
        }

        /// <summary>
        /// Writes a warning at Normal level.
        /// </summary>
        internal static void LogWarning(string message)
        {
            LogWriteLine("WARNING: " + message);
        }

        /// <summary>
        /// Writes a line to the trace file only, when tracing is enabled.
        /// </summary>
        internal static void TraceWriteLine(string message, bool noTimestamp = false)
        {
            if (TraceOutputEnabled)
            {
                WriteToFile(ref traceWriter, TraceFileDirectory, TraceFilename, message, noTimestamp);
            }
        }

        /// <summary>
        /// Flushes and closes the log and trace files.
        /// </summary>
        internal static void CloseFiles()
        {
            logWriter?.Dispose();
            logWriter = null;
            traceWriter?.Dispose();
            traceWriter = null;
        }

        private static void WriteToFile(ref StreamWriter writer, string directory, string filename, string message, bool noTimestamp)
        {
            if (writer == null)
            {
                writer = new StreamWriter(Path.Combine(directory ?? Environment.CurrentDirectory, filename), true) { AutoFlush = true };
            }

            writer.WriteLine(noTimestamp ? message : $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}");
        }
    }
}
