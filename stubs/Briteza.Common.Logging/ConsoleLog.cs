// Stand-in for the maker's shared logging library: a log made by name that writes to standard output.
using System;

namespace Briteza.Common.Logging
{
    public class ConsoleLog : ILog
    {
        private readonly string _name;

        public ConsoleLog(string name)
        {
            _name = name;
        }

        public void TraceCallerData(string classId, string message = null, string method = "") => Write("TRACE", classId, message, null, method);

        public void DebugCallerData(string classId, string message = null, string method = "") => Write("DEBUG", classId, message, null, method);

        public void InfoCallerData(string classId, string message = null, string method = "") => Write("INFO", classId, message, null, method);

        public void WarnCallerData(string classId, string message, Exception exception = null, string method = "") => Write("WARN", classId, message, exception, method);

        public void ErrorCallerData(string classId, string message, Exception exception = null, string method = "") => Write("ERROR", classId, message, exception, method);

        private void Write(string level, string classId, string message, Exception exception, string method)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{_name}] {classId}.{method}: {message}";
            Console.WriteLine(exception == null ? line : $"{line} {exception}");
        }
    }
}
