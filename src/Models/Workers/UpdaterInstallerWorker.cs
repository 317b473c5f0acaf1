/*
 * Keeps the updater itself current. It downloads an MSI to a fixed path in the installer folder,
 * verifies it and runs it. CheckIfUpdateIsAvailable fetches the updater descriptor into
 * _serverVersion and deletes any earlier MSI when nothing newer exists. DownloadAndPrepareFiles
 * reads _serverVersion without refetching, so it depends on that earlier call. Pending status is
 * simply whether the MSI file exists. A successful install ends the current process.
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
    internal class UpdaterInstallerWorker : IDownloadWorker, IUpdateWorker
    {
        private const string ClassId = nameof(UpdaterInstallerWorker);
        private const string DownloadFileName = "UpdaterInstaller.msi";

        private readonly ILog _log;
        private readonly IServiceClient _client;
        private readonly IVersionReaderHelper _versionReader;
        /// <summary>
        /// Fixed location; the pending check and Cleanup both depend only on whether this file
        /// exists.
        /// </summary>
        private readonly string _downloadedFile = Path.Combine(Paths.DownloadInstallerFolderPath, DownloadFileName);

        private ServerVersionResponse _serverVersion;

        public UpdaterInstallerWorker(ILog log, IServiceClient client)
        {
            _log = log;
            _client = client;
            _versionReader = new VersionReaderHelper(_log);
        }

        public bool CheckIfUpdateIsAvailable()
        {
            _serverVersion = GetServerVersion();

            var isAvailable = CheckServerVersion() &&
                              CheckIfInstalledVersionIsDifferent();
            // With no newer version, any previously downloaded MSI is deleted so it is not later
            // reported as pending.
            if (!isAvailable)
            {
                Cleanup();
            }

            return isAvailable;
        }

        public bool CheckIfUpdateIsDownloadedAndPending()
        {
            // Checks existence only; it does not compare the installer's version.
            return File.Exists(_downloadedFile);
        }

        /// <summary>
        /// Uses the _serverVersion left by CheckIfUpdateIsAvailable, so that call must come first.
        /// </summary>
        public bool DownloadAndPrepareFiles()
        {
            return DownloadServerFiles() &&
                   ValidateDownloadedServerFiles();
        }

        public bool Update()
        {
            return UpdateInstalledVersion();
        }

        public bool Cleanup()
        {
            try
            {
                return _downloadedFile.DeleteFile();
            }
            catch (Exception e)
            {
                _log.WarnCallerData(ClassId, "Exception during cleanup!", e);
                return false;
            }
        }

        private bool CheckServerVersion()
        {
            if (_serverVersion == null ||
                _serverVersion.Version.IsWhitespace())
            {
                _log.WarnCallerData(ClassId, "Invalid version!");

                return false;
            }

            return true;
        }

        private bool CheckIfInstalledVersionIsDifferent()
        {
            var installedVersion = GetInstalledVersion();
            if (AppSettings.IgnoreLocalBuild && installedVersion.IsLocalBuildVersion())
            {
                _log.DebugCallerData(ClassId, "Skip: Installed version is local build version.");
                return false;
            }

            // A semantic comparison, unlike the main application worker: server "2.1.0" against
            // installed 2.0.5 proceeds, while equal or lower server versions are skipped.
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
                // If the folder cannot be created, the download is not attempted.
                if (!Paths.DownloadInstallerFolderPath.CreateDirectory())
                {
                    _log.WarnCallerData(ClassId, "Exception during creating folder!");
                    return false;
                }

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
            
            if (string.IsNullOrEmpty(_serverVersion.Checksum))
            {
                _log.WarnCallerData(ClassId, "No checksum from server, ignoring validation.");

                return true;
            }

            // On an MD5 mismatch the MSI is deleted, so it is no longer reported as pending.
            if (!_downloadedFile.CheckMd5(_serverVersion.Checksum))
            {
                _log.WarnCallerData(ClassId, "Checksum validation failed, cleanup.");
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
                // The installer log is written to the logs folder under a fixed file name.
                var installerExitCode = ProcessUtilities.RunMsiInstallation(
                    _log,
                    _downloadedFile,
                    Path.Combine(Paths.LogsPath, "ComputerControl.Updater.Msi.log"),
                    true
                );

                // A non-zero exit code fails the update and leaves the MSI in place.
                if (installerExitCode != 0)
                {
                    _log.WarnCallerData(ClassId, $"Installer exited with error [{installerExitCode}]");

                    return false;
                }

                // After a successful install the current process exits with code 0, so the caller
                // gets no return value in that case.
                Environment.Exit(0);
            }
            catch (Exception e)
            {
                _log.WarnCallerData(ClassId, "Exception during update!", e);
                return false;
            }
            
            return true;
        }

        private ServerVersionResponse GetServerVersion()
        {
            return _client.GetCurrentUpdater();
        }

        private Version GetDownloadedVersion()
        {
            var version = _versionReader.ReadVersionFromInstaller(_downloadedFile);
            _log.DebugCallerData(ClassId, $"Path=[{_downloadedFile}]. Version=[{version}]");
            return version;
        }

        private Version GetInstalledVersion()
        {
            // The installed version is read from the updater's own assembly.
            var path = Paths.UpdaterPath;
            var version = _versionReader.ReadVersionFromAssembly(path);
            _log.DebugCallerData(ClassId, $"Path=[{path}]. Version=[{version}]");
            return version;
        }
    }
}
