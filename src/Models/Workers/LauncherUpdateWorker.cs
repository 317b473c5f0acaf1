/*
 * Swaps the launcher executable for a staged copy with a ".new" suffix that sits beside it. An
 * update counts as pending only while both files exist. Update first waits for the launcher
 * process to exit, then moves the staged file over the launcher with File.Replace, then deletes
 * the staged file. Failures are logged and returned as false instead of thrown.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Briteza.Common.Logging;
using Briteza.Phoenix.Updater.Utilities;
using Briteza.Phoenix.Updater.Utilities.Extensions;

namespace Briteza.Phoenix.Updater.Models.Workers
{
    internal class LauncherUpdateWorker : IUpdateWorker
    {
        private const string ClassId = "LauncherUpdateWorker";
        /// <summary>
        /// Polling interval used while waiting for the launcher process to exit.
        /// </summary>
        private const int IsProcessRunningCheckDelayMs = 200;

        private readonly ILog _log;

        private readonly string _launcher = Paths.LauncherPath;
        private readonly string _launcherNew = Paths.LauncherPath + ".new";

        public LauncherUpdateWorker(ILog log)
        {
            _log = log;
        }

        public bool CheckIfUpdateIsDownloadedAndPending()
        {
            return File.Exists(_launcher) && File.Exists(_launcherNew);
        }

        public bool Cleanup()
        {
            try
            {
                _launcherNew.DeleteFile();
                return true;
            }
            catch (Exception e)
            {
                _log.WarnCallerData(ClassId, "Exception during cleanup!", e);
                return false;
            }
        }

        public bool Update()
        {
            // Cleanup runs only after a successful replace, so a failed replace leaves the staged
            // file in place and the next pending check still finds it.
            return ReplaceLauncherFile() && Cleanup();
        }

        private bool ReplaceLauncherFile()
        {
            _log.DebugCallerData(ClassId, $"Launcher={_launcher}");

            try
            {
                WaitForLauncherProcessToEnd();

                // Checked again after the wait, which can last any length of time, so the replace
                // runs against files that exist now.
                if (!File.Exists(_launcher) || !File.Exists(_launcherNew))
                {
                    _log.WarnCallerData(ClassId, "Launcher file doesn't exists!");
                    return false;
                }

                // With a null backup path, no copy of the old launcher is kept.
                File.Replace(_launcherNew, _launcher, null);
            }
            catch (Exception ex)
            {
                _log.WarnCallerData(ClassId, "Exception during replacing launcher file!", ex);
                return false;
            }

            return true;
        }

        private void WaitForLauncherProcessToEnd()
        {
            // Wait for launcher to end

            var launcherProcess = Paths.LauncherName.Replace(".exe", string.Empty);
            _log.DebugCallerData(ClassId, $"Launcher process={launcherProcess}");

            // Polls every 200 ms with no timeout, so this blocks until no process with the
            // launcher name minus ".exe" is running.
            while (ProcessExtensions.IsProcessRunning(launcherProcess))
            {
                Task.Delay(IsProcessRunningCheckDelayMs).Wait();
            }
        }
    }
}
