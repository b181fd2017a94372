using System;
using System.Diagnostics;

namespace Jalrobex
{
    /// <summary>
    /// Writes timestamped log lines to the console. A message is written when its level is at or
    /// above the importance that LoggingLevel lets through; exceptions are always written.
    /// </summary>
    public static class EventLogger
    {
        public static TraceLevel LoggingLevel { get; set; }

        public static void LogMessage(string message, TraceLevel level)
        {
            if (level != TraceLevel.Off && level <= LoggingLevel)
                Write(level.ToString(), message);
        }

        public static void LogMessage(Exception ex)
        {
            Write(TraceLevel.Error.ToString(), ex.Message);
        }

        private static void Write(string level, string message)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + ": " + message);
        }
    }
}
