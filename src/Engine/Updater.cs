/*
 * Coordinates the update checks and installs. CheckForUpdate validates the install and client
 * settings, then runs the updater-installer, main-application and resource download workers. Each
 * download step ORs its result into _isUpdateAvailable, and the final value is written to
 * RegistryKeys. UpdateApplication and UpdateLauncher apply pending files through update workers,
 * and UpdateLauncher then starts a background CheckForUpdate. All three entry points share
 * _updateLock and _isUpdating. An injected download or update worker, when non-null, takes the
 * place of every default worker of that kind.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Briteza.Common.Logging;
using Briteza.Phoenix.Updater.Models.Client;
using Briteza.Phoenix.Updater.Models.Helpers;
using Briteza.Phoenix.Updater.Models.Validators;
using Briteza.Phoenix.Updater.Models.Workers;
using Briteza.Phoenix.Updater.Utilities;

namespace Briteza.Phoenix.Updater.Engine
{
    internal class Updater : IUpdater
    {
        private const string ClassId = "Updater";

        private readonly ILog _log;
        private readonly IServiceClient _client;
        private readonly IValidator _validator;
        private readonly IDownloadWorker _downloadWorker;
        private readonly IUpdateWorker _updateWorker;
        private readonly IApplicationUpdateSelector _updateSelector;
        /// <summary>
        /// Serializes CheckForUpdate, UpdateApplication and UpdateLauncher so that only one of them
        /// touches workers and registry flags at a time.
        /// </summary>
        private readonly object _updateLock = new object();

        /// <summary>
        /// Set and cleared inside the lock but read before taking it, so a call that finds it set
        /// returns at once instead of queuing behind the running update.
        /// </summary>
        private bool _isUpdating;
        /// <summary>
        /// Cleared at the start of each CheckForUpdate and built up with |= by the download steps,
        /// so one successful download is enough to report an update.
        /// </summary>
        private bool _isUpdateAvailable;

        /// <summary>
        /// Takes the server address from RegistryKeys.ServerUrl when the client is built.
        /// </summary>
        public Updater(ILog log) : this(log, new ServiceClient(log, RegistryKeys.ServerUrl)) { }

        /// <summary>
        /// Passes null for both workers, which makes each step create its default workers fresh on
        /// every call.
        /// </summary>
        internal Updater(ILog log, IServiceClient client) : this(log, client, new Validator(), null, null, new ApplicationUpdateSelector(log, client)) { }

        internal Updater(ILog log, IServiceClient client, IValidator validator, IDownloadWorker downloadWorker, IUpdateWorker updateWorker, IApplicationUpdateSelector updateSelector)
        {
            _log = log;
            _client = client;
            _validator = validator;
            _downloadWorker = downloadWorker;
            _updateWorker = updateWorker;
            _updateSelector = updateSelector;
        }

        public void CheckForUpdate()
        {
            // This check happens outside the lock, so overlapping calls are skipped rather than
            // blocked.
            if (_isUpdating)
            {
                _log.DebugCallerData(ClassId, "Update is already in progress. Abort.");
                return;
            }

            lock (_updateLock)
            {
                _log.DebugCallerData(ClassId);
                _isUpdating = true;
                try
                {
                    // Clears the flags in memory and in the registry before validation, so a
                    // failed validation leaves no update advertised.
                    _isUpdateAvailable = false;
                    RegistryKeys.IsUpdateAvailable = false;
                    RegistryKeys.IsUpdateInProgress = false;

                    if (Validation())
                    {
                        // The updater installer is handled first and installed straight away by
                        // DownloadUpdaterInstaller, so its result never feeds _isUpdateAvailable.
                        DownloadUpdaterInstaller();
                        DownloadMainApplication();
                        DownloadResources();
                    }
                }
                finally
                {
                    _isUpdating = false;
                    // Runs even if a download throws, keeping what was gathered so far. For
                    // example, if the main application download returns true and a resource worker
                    // then throws, the registry still gets true and the exception propagates.
                    RegistryKeys.IsUpdateAvailable = _isUpdateAvailable;
                }

                _log.DebugCallerData(ClassId, $"New update available: [{_isUpdateAvailable}].");
            }
        }

        public void UpdateApplication()
        {
            if (_isUpdating)
            {
                _log.DebugCallerData(ClassId, "Update is already in progress. Abort.");
                return;
            }

            lock (_updateLock)
            {
                _log.DebugCallerData(ClassId);
                _isUpdating = true;
                try
                {
                    if (Validation())
                    {
                        // In-progress is raised only after validation passes, and the finally
                        // clears both flags whatever the outcome, so a failed install is not
                        // retried until a later check sets availability again.
                        RegistryKeys.IsUpdateInProgress = true;
                        UpdateMainApplication();
                    }
                }
                finally
                {
                    RegistryKeys.IsUpdateAvailable = false;
                    RegistryKeys.IsUpdateInProgress = false;
                    _isUpdating = false;
                }
            }
        }

        public void UpdateLauncher()
        {
            if (_isUpdating)
            {
                _log.DebugCallerData(ClassId, "Update is already in progress. Abort.");
                return;
            }

            lock (_updateLock)
            {
                _log.DebugCallerData(ClassId);
                _isUpdating = true;
                try
                {
                    if (Validation())
                    {
                        RegistryKeys.IsUpdateInProgress = true;
                        UpdateLauncherApplication();
                    }
                }
                finally
                {
                    RegistryKeys.IsUpdateAvailable = false;
                    RegistryKeys.IsUpdateInProgress = false;
                    _isUpdating = false;
                }
            }

            // Runs after the lock and the flag are released, so the queued CheckForUpdate is not
            // skipped by the early-exit check; the task is not awaited.
            Task.Run(CheckForUpdate);
        }

        private bool Validation()
        {
            if (!_validator.IsValid)
            {
                _log.WarnCallerData(ClassId, "Product is not properly installed!");
                return false;
            }

            // Re-reads RegistryKeys.ServerUrl on every validation, so a changed server address
            // takes effect on the next call.
            if (!_client.UpdateUrl(RegistryKeys.ServerUrl))
            {
                _log.WarnCallerData(ClassId, "Client is not properly configured!");
                return false;
            }

            return true;
        }

        private void DownloadMainApplication()
        {
            // The selector may return null, in which case the main-application download is skipped
            // without changing availability.
            var worker = _downloadWorker ?? _updateSelector.GetDownloadWorker();
            if (worker == null || !worker.CheckIfUpdateIsAvailable())
            {
                return;
            }

            var result = worker.DownloadAndPrepareFiles();
            _log.DebugCallerData(ClassId, $"Update binaries successfully downloaded and unzipped: [{result}]!");
            _isUpdateAvailable |= result;
        }

        private void DownloadResources()
        {
            // An injected worker replaces all three resource workers at once.
            var workers = _downloadWorker == null
                ? new List<IDownloadWorker> { new FeatureFlagsDownloadWorker(_log, _client), new FeatureFlagsEarlyAccessDownloadWorker(_log, _client), new NeuralClassifiersDownloadWorker(_log, _client) }
                : new List<IDownloadWorker> { _downloadWorker };

            foreach (var worker in workers)
            {
                if (!worker.CheckIfUpdateIsAvailable())
                {
                    continue;
                }

                var result = worker.DownloadAndPrepareFiles();
                _log.DebugCallerData(ClassId, $"Worker: [{worker.GetType().Name}]. Files successfully downloaded: [{result}]!");
                _isUpdateAvailable |= result;
            }
        }

        private void DownloadUpdaterInstaller()
        {
            var worker = _downloadWorker ?? new UpdaterInstallerWorker(_log, _client);
            if (!worker.CheckIfUpdateIsAvailable())
            {
                return;
            }

            var result = worker.DownloadAndPrepareFiles();
            _log.DebugCallerData(ClassId, $"Updater file successfully downloaded: [{result}]!");

            // Called whatever DownloadAndPrepareFiles returned, because RunUpdaterInstaller makes
            // its own pending check before installing.
            RunUpdaterInstaller();
        }

        private bool UpdateMainApplication()
        {
            // A null selector result skips the install; the bool returned here is not used by
            // UpdateApplication.
            var worker = _updateWorker ?? _updateSelector.GetUpdateWorker();
            if (worker == null || !worker.CheckIfUpdateIsDownloadedAndPending()) {
                _log.DebugCallerData(ClassId, "Computer Control application update skipped.");
                return false;
            }

            var result = worker.Update();
            _log.InfoCallerData(ClassId, $"Computer Control application updated successfully: [{result}]!");

            return result;
        }

        private bool UpdateLauncherApplication()
        {
            var worker = _updateWorker ?? new LauncherUpdateWorker(_log);
            if (!worker.CheckIfUpdateIsDownloadedAndPending()) {
                _log.DebugCallerData(ClassId, "Launcher application update skipped.");
                return false;
            }

            var result = worker.Update();
            _log.InfoCallerData(ClassId, $"Launcher application updated successfully: [{result}]!");

            return result;
        }

        private void RunUpdaterInstaller()
        {
            // An injected update worker also stands in for the updater-installer worker here.
            var worker = _updateWorker ?? new UpdaterInstallerWorker(_log, _client);
            if (!worker.CheckIfUpdateIsDownloadedAndPending())
            {
                return;
            }

            var result = worker.Update();
            _log.InfoCallerData(ClassId, $"Updater application updated successfully: [{result}]!");
        }
    }
}
