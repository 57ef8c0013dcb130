// Stand-in for the maker's logging library (NorthernApex.Logger), which cannot be had here.
// Writes UnitMaster.log and UnitMaster.activity.log beside the program.
using System;
using System.Collections.Generic;
using System.IO;

namespace NorthernApex.Logger
{
    public enum LogLevel
    {
        Verbose,
        Debug,
        Info,
        Important,
        Warning,
        Error,
        INFO = Info,
        WARN = Warning,
        ERROR = Error
    }

    internal static class LogFile
    {
        private static readonly object Sync = new object();

        public static void Append(string name, string text)
        {
            lock (Sync)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}");
            }
        }
    }

    public class FileLogger
    {
        private readonly LogLevel minimumLevel;

        public FileLogger(LogLevel minimumLevel)
        {
            this.minimumLevel = minimumLevel;
        }

        public void Write(LogLevel level, string message)
        {
            if (level >= minimumLevel)
            {
                LogFile.Append("UnitMaster.log", $"[{level}] {message}");
            }
        }
    }

    public static class AppLogger
    {
        private static readonly List<FileLogger> Loggers = new List<FileLogger>();

        public static void Add(FileLogger logger)
        {
            lock (Loggers)
            {
                Loggers.Add(logger);
            }
        }

        public static void LogMsg(LogLevel level, string message, params object[] args)
        {
            string text = args == null || args.Length == 0 ? message
                : message.Contains("{0}") ? string.Format(message, args)
                : message + " " + string.Join(" ", args);
            lock (Loggers)
            {
                foreach (FileLogger logger in Loggers)
                {
                    logger.Write(level, text);
                }
            }
        }
    }

    public static class ActivityLogger
    {
        public static void Log(string message) => LogFile.Append("UnitMaster.activity.log", message);
    }
}
