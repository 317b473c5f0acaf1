/*
 * Downloads and installs the main application's MSI installer. Each public method first refreshes
 * _serverVersion from the service client, so the private checks compare against a fresh server
 * reply. An update is available only when the server version is semantically newer than the
 * version recorded in the registry. Downloading is skipped when the staged MSI already carries the
 * server's version. Installing needs the registry availability flag and a staged MSI whose version
 * matches; Update then shuts down the launcher, runs the MSI and deletes the staged file.
 */
using System;
using System.IO;
using Briteza.Common.Logging;
using Briteza.Phoenix.Updater.Models.Client;
using Briteza.Phoenix.Updater.Models.Helpers;
using Briteza.Phoenix.Updater.Utilities;
using Briteza.Phoenix.Updater.Utilities.Extensions;

namespace Briteza.Phoenix.Updater.Models.Workers
{
    internal class MainApplicationInstallerWorker : IDownloadWorker, IUpdateWorker
    {
        private const string ClassId = "MainApplicationInstallerWorker";
        private const string DownloadFileName = "ComputerControlInstaller.msi";

        private readonly ILog _log;
        private readonly IServiceClient _client;
        private readonly IVersionReaderHelper _versionReader;
        private readonly string _downloadedFile = Path.Combine(Paths.DownloadInstallerFolderPath, DownloadFileName);
        /// <summary>
        /// Replaced at the start of every public method; the private helpers dereference it and
        /// rely on CheckServerVersion having passed first.
        /// </summary>
        private ServerVersionResponse _serverVersion;

        public MainApplicationInstallerWorker(ILog log, IServiceClient client)
        {
            _log = log;
            _client = client;
            _versionReader = new VersionReaderHelper(_log);
        }

        public bool CheckIfUpdateIsAvailable()
        {
            _serverVersion = GetServerVersion();
            // Short-circuit order matters: the installed-version comparison reads
            // _serverVersion.Version and runs only once the reply has passed CheckServerVersion.
            return CheckServerVersion() && CheckIfInstalledVersionIsDifferent();
        }

        public bool CheckIfUpdateIsDownloadedAndPending()
        {
            _serverVersion = GetServerVersion();
            // The cheap registry and file checks come first, because CheckDownloadedVersion
            // deletes the staged MSI when its version differs.
            return RegistryKeys.IsUpdateAvailable && File.Exists(_downloadedFile) && CheckServerVersion() && CheckDownloadedVersion();
        }

        public bool DownloadAndPrepareFiles()
        {
            _serverVersion = GetServerVersion();
            if (!CheckServerVersion())
            {
                return false;
            }

            // A mismatch here has already deleted the stale MSI, so the download below starts from
            // an empty slot.
            if (CheckDownloadedVersion())
            {
                _log.DebugCallerData(ClassId, "Update binaries are already downloaded and ready.");
                return true;
            }

            // The MSI is used as downloaded, so there is no unzip step, only the checksum check.
            return DownloadServerFiles() && ValidateDownloadedServerFiles();
        }

        public bool Update()
        {
            return UpdateInstalledVersion();
        }

        public bool Cleanup()
        {
            try
            {
                _downloadedFile.DeleteFile();
                return true;
            }
            catch (Exception e)
            {
                _log.WarnCallerData(ClassId, "Exception during cleanup!", e);
                return false;
            }
        }

        private bool CheckServerVersion()
        {
            if (_serverVersion == null || _serverVersion.Version.IsWhitespace())
            {
                _log.WarnCallerData(ClassId, "Invalid version!");
                return false;
            }

            return true;
        }

        private bool CheckIfInstalledVersionIsDifferent()
        {
            var installedVersion = GetInstalledVersion();
            // When the IgnoreLocalBuild setting is on, a locally built install is never offered an
            // update.
            if (AppSettings.IgnoreLocalBuild && installedVersion.IsLocalBuildVersion())
            {
                _log.DebugCallerData(ClassId, "Skip: Installed version is local build version.");
                return false;
            }

            // The server must be strictly newer. For example, server "2.1.0" against installed
            // "2.1.0" or "2.2.0" is skipped, while "2.1.1" proceeds.
            if (_serverVersion.Version.ToSemanticVersion() <= installedVersion.ToSemanticVersion())
            {
                _log.DebugCallerData(ClassId, "Skip: Server version is equal or lower.");
                return false;
            }

            return true;
        }

        private bool CheckDownloadedVersion()
        {
            var downloadedVersion = GetDownloadedVersion();
            // Exact equality with the version read from the MSI. Any difference, older or newer,
            // deletes the staged file, e.g. server 2.1.0 against staged 2.0.0.
            if (_serverVersion.Version.ToVersion() != downloadedVersion)
            {
                _log.DebugCallerData(ClassId, "Downloaded version are different!");
                Cleanup();
                return false;
            }

            return true;
        }

        private bool DownloadServerFiles()
        {
            _log.DebugCallerData(ClassId, $"ServerFilePath=[{_serverVersion.Url}]");

            try
            {
                // Create downloads folder if not exists.

                if (!Paths.DownloadInstallerFolderPath.CreateDirectory())
                {
                    _log.WarnCallerData(ClassId, "Exception during creating folder!");
                    return false;
                }

                // Download file.

                _client.DownloadFile(_serverVersion.Url, _downloadedFile);
                _log.DebugCallerData(ClassId, $"Downloaded file=[{_downloadedFile}]");
            }
            catch (Exception e)
            {
                _log.WarnCallerData(ClassId, "Exception during downloading files!", e);
                return false;
            }

            return true;
        }

        private bool ValidateDownloadedServerFiles()
        {
            if (!File.Exists(_downloadedFile))
            {
                _log.WarnCallerData(ClassId, "File doesn't exist!");
                return false;
            }

            // A reply without a checksum is accepted unverified.
            if (string.IsNullOrEmpty(_serverVersion.Checksum))
            {
                _log.WarnCallerData(ClassId, "No checksum from server, ignoring validation.");
                return true;
            }

            if (!_downloadedFile.CheckMd5(_serverVersion.Checksum))
            {
                _log.WarnCallerData(ClassId, "Checksum validation failed, cleanup.");
                // Deleting the file on a mismatch keeps a bad download from being treated as
                // staged on the next run.
                Cleanup();
                return false;
            }

            return true;
        }

        private bool UpdateInstalledVersion()
        {
            if (!File.Exists(_downloadedFile))
            {
                _log.WarnCallerData(ClassId, "File doesn't exist!");
                return false;
            }

            try
            {
                _log.DebugCallerData(ClassId, $"ShutdownProcess=[{Paths.LauncherName}].");
                // The launcher is stopped before the installer starts.
                Paths.LauncherPath.ShutdownProcess();

                _log.DebugCallerData(ClassId, $"StartProcess=[{_downloadedFile}].");
                var resultCode = ProcessUtilities.RunMsiInstallation(_log, _downloadedFile, Path.Combine(Paths.LogsPath, "ComputerControl.Msi.log"), true);
                if (resultCode != 0)
                {
                    _log.ErrorCallerData(ClassId, $"Update exited with code [{resultCode}].");
                }

                _log.DebugCallerData(ClassId, "Cleanup.");
                // The staged MSI is deleted whatever the exit code, and only exit code 0 counts as
                // success, so a failed install needs a fresh download.
                Cleanup();
                return resultCode == 0;
            }
            catch (Exception ex)
            {
                _log.WarnCallerData(ClassId, "Exception during update!", ex);
                return false;
            }
        }

        private ServerVersionResponse GetServerVersion()
        {
            return _client.GetCurrentInstaller();
        }

        private Version GetDownloadedVersion()
        {
            var version = _versionReader.ReadVersionFromInstaller(_downloadedFile);
            _log.DebugCallerData(ClassId, $"Path=[{_downloadedFile}]. Version=[{version}]");
            return version;
        }

        private Version GetInstalledVersion()
        {
            var name = ProductType.InstalledName;
            // The installed version comes from the registry entry named by
            // ProductType.InstalledName, not from a file.
            var version = _versionReader.ReadVersionFromRegistry(name);
            _log.DebugCallerData(ClassId, $"Path=[{name}]. Version=[{version}]");
            return version;
        }
    }
}
