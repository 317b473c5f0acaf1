// Stand-in for the maker's shared logging library (Briteza.Common.Logging), which no package
// registry serves: only the members the updater calls, writing one line per call to standard output.
using System;
using System.Runtime.CompilerServices;

namespace Briteza.Common.Logging
{
    public interface ILog
    {
        void TraceCallerData(string classId, string message = null, [CallerMemberName] string method = "");

        void DebugCallerData(string classId, string message = null, [CallerMemberName] string method = "");

        void InfoCallerData(string classId, string message = null, [CallerMemberName] string method = "");

        void WarnCallerData(string classId, string message, Exception exception = null, [CallerMemberName] string method = "");

        void ErrorCallerData(string classId, string message, Exception exception = null, [CallerMemberName] string method = "");
    }
}
