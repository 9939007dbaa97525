// Stand-in for the maker's logger Zalrevel.BLE.Log: writes each entry as one line to the console.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalrevel.BLE
{
    public static class Log
    {
        public static void Debug(string message, string caller = null)
        {
            Write("DEBUG", message, caller);
        }

        public static void Debug(string format, object arg0, string caller)
        {
            Write("DEBUG", string.Format(format, arg0), caller);
        }

        public static void Info(string message, Dictionary<string, string> properties = null, string caller = null)
        {
            Write("INFO", message + Format(properties), caller);
        }

        public static void Error(string message, Exception exception = null, string errorCode = null, Dictionary<string, string> properties = null)
        {
            var code = errorCode == null ? string.Empty : $"[{errorCode}] ";
            var error = exception == null ? string.Empty : $" | {exception.GetType().Name}: {exception.Message}";
            Write("ERROR", code + message + Format(properties) + error, null);
        }

        private static string Format(Dictionary<string, string> properties)
        {
            return properties == null || properties.Count == 0 ? string.Empty : " {" + string.Join(", ", properties.Select(p => $"{p.Key}={p.Value}")) + "}";
        }

        private static void Write(string level, string message, string caller)
        {
            var source = caller == null ? string.Empty : $" {caller}:";
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level}{source} {message}");
        }
    }
}
