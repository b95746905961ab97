using System;

namespace ElmeTro.Utility
{
    public enum LogLevel
    {
        Debug,
        Information,
        Warning,
        Error
    }

    /// <summary>
    /// Writes log lines to the console, errors and warnings to its error stream.
    /// </summary>
    public static class LogConsole
    {
        public static void WriteLine(LogLevel level, string format, params object[] args)
        {
            string text = "[" + level + "] " + (args.Length > 0 ? string.Format(format, args) : format);
            if (level >= LogLevel.Warning)
                Console.Error.WriteLine(text);
            else
                Console.WriteLine(text);
        }
    }
}
