// Stand-in for the MAPS host's logging service: every entry goes to one text writer.
using System;
using System.IO;

namespace Maps.LoggingService
{
    public static class LogManager
    {
        public static TextWriter Writer { get; } = Console.Error;

        public static void Write(string level, object source, string message, Exception exception = null) =>
            Writer.WriteLine($"{level} [{source}] {message}{(exception == null ? "" : ": " + exception.Message)}");
    }

    public static class Log
    {
        public static void Error(object source, string message, Exception exception) => LogManager.Write("ERROR", source, message, exception);
        public static void Warning(object source, string message, Exception exception) => LogManager.Write("WARN", source, message, exception);
        public static void Info(object source, string message) => LogManager.Write("INFO", source, message);
        public static void Trace(object source, string message) => LogManager.Write("TRACE", source, message);
    }

    public interface IMixedLoggingService
    {
        void LogError(Type source, string message, Exception exception);
    }

    public class MixedLoggingService : IMixedLoggingService
    {
        public void LogError(Type source, string message, Exception exception) => Log.Error(source, message, exception);
    }
}
