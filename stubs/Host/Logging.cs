// Stand-in of the host's application log: every entry goes to standard error.
using System;

namespace Oblatix.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteDebug(Exception exception) => Write("debug", exception.Message);

        public static void WriteInfo(string message, params object[] args) => Write("info", Format(message, args));

        public static void WriteError(Exception exception) => Write("error", exception.ToString());

        public static void WriteError(string message, Exception exception) => Write("error", message + " " + exception);

        public static void WriteError(string message, params object[] args) => Write("error", Format(message, args));

        private static string Format(string message, object[] args) =>
            args == null || args.Length == 0 ? message : message + " " + string.Join(", ", args);

        private static void Write(string level, string text) => Console.Error.WriteLine($"[{level}] {text}");
    }
}
