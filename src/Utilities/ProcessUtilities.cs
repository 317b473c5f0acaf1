/*
 * Runs a Windows Installer package through msiexec, with optional quiet mode and a verbose log,
 * and blocks until it ends.
 */
using System.Diagnostics;
using System.IO;
using Briteza.Common.Logging;
using Briteza.Phoenix.Updater.Utilities.Extensions;

namespace Briteza.Phoenix.Updater.Utilities
{
    internal static class ProcessUtilities
    {
        private const string ClassId = nameof(ProcessUtilities);

        /// <summary>
        /// Runs msiexec on the package, waits for it and returns its exit code.
        /// </summary>
        public static int RunMsiInstallation(ILog log, string msiPath, string logFile, bool quiet)
        {
            // The log's folder is made first so msiexec can write there; CreateDirectory reports
            // failure as false, and that result is not checked here.
            Path.GetDirectoryName(logFile).CreateDirectory();
            // A quiet run of a.msi logging to l.txt gives: /i "a.msi" /qn /l*v "l.txt". /qn hides
            // all UI, and /l*v logs everything verbosely.
            var arguments = $"/i \"{msiPath}\"{(quiet ? " /qn" : string.Empty)} /l*v \"{logFile}\"";
            log.DebugCallerData(ClassId, $"msiexec {arguments}");

            using (var process = Process.Start(new ProcessStartInfo("msiexec", arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                log.DebugCallerData(ClassId, $"msiexec exited with code [{process.ExitCode}].");
                // 0 is msiexec's success code; any other code is left to the caller to judge.
                return process.ExitCode;
            }
        }
    }
}
