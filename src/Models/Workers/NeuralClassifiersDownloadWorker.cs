/*
 * Keeps the local neural-classifier content folder in step with a zip package from the server. Any
 * difference between the server version and the version.json in the installed folder counts as an
 * update, older or newer. The zip is downloaded to the content download folder and checked with
 * MD5. It is then extracted into a staging subfolder, which is copied over the installed folder
 * and removed. Each public call refreshes the server reply first, and failures are logged and
 * returned as false.
 */
using System;
using System.IO;
using System.IO.Compression;
using Briteza.Common.Logging;
using Briteza.Phoenix.Updater.Models.Client;
using Briteza.Phoenix.Updater.Models.Helpers;
using Briteza.Phoenix.Updater.Utilities;
using Briteza.Phoenix.Updater.Utilities.Extensions;

namespace Briteza.Phoenix.Updater.Models.Workers
{
    internal class NeuralClassifiersDownloadWorker : IDownloadWorker
    {
        private const string ClassId = "NeuralClassifiersDownloadWorker";
        private const string CnnFilesPath = @"Neural Classifiers";
        private const string DownloadFileName = "NeuralClassifiers.zip";
        private const string VersionFileName = "version.json";

        private readonly ILog _log;
        private readonly IServiceClient _client;
        private readonly IVersionReaderHelper _versionReader;
        private readonly string _downloadedFile = Path.Combine(Paths.DownloadContentFolderPath, DownloadFileName);
        /// <summary>
        /// Replaced at the start of each public method; later helpers dereference it only after
        /// CheckServerVersion has passed.
        /// </summary>
        private ServerVersionResponse _serverVersion;

        public NeuralClassifiersDownloadWorker(ILog log, IServiceClient client)
        {
            _log = log;
            _client = client;
            _versionReader = new VersionReaderHelper(_log);
        }

        public bool CheckIfUpdateIsAvailable()
        {
            _serverVersion = GetServerVersion();
            return CheckServerVersion() && CheckIfInstalledVersionIsDifferent();
        }

        public bool DownloadAndPrepareFiles()
        {
            _serverVersion = GetServerVersion();
            if (!CheckServerVersion())
            {
                return false;
            }

            if (CheckDownloadedVersion())
            {
                _log.DebugCallerData(ClassId, "Update files are already downloaded and ready.");
                // The staged version comes from the extracted folder, so a matching extract from
                // an earlier run only needs copying.
                return CopyFiles();
            }

            // The chain stops at the first step that returns false; for example, a checksum
            // failure prevents the unzip and the copy.
            return DownloadServerFiles() && ValidateDownloadedServerFiles() && UnzipServerFiles() && CopyFiles();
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
            // Uses equality, not ordering, so a lower server version also counts as an update. For
            // example, server "1.2" against installed "1.3" proceeds.
            if (_serverVersion.Version.ToVersion() == installedVersion)
            {
                _log.DebugCallerData(ClassId, "Skip: Versions are same.");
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
                // Deletes only the zip; the stale extracted folder is removed later by
                // UnzipServerFiles before it extracts again.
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
                // CreateDirectory reports failure by returning false, which is logged with the
                // same message as a thrown exception.
                if (!Paths.DownloadContentFolderPath.CreateDirectory())
                {
                    _log.WarnCallerData(ClassId, "Exception during downloading files!");
                    return false;
                }

                _client.DownloadFile(_serverVersion.Url, _downloadedFile);
                _log.DebugCallerData(ClassId, $"Downloaded file=[{_downloadedFile}]");

                return true;
            }
            catch (Exception e)
            {
                _log.WarnCallerData(ClassId, "Exception during downloading files!", e);
                return false;
            }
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

            if (!_downloadedFile.CheckMd5(_serverVersion.Checksum))
            {
                _log.WarnCallerData(ClassId, "Checksum validation failed, cleanup.");
                Cleanup();
                return false;
            }

            return true;
        }

        private ServerVersionResponse GetServerVersion()
        {
            return _client.GetNeuralClassifiers();
        }

        private Version GetDownloadedVersion()
        {
            // Reads version.json from the extracted staging folder, not from the zip.
            var path = Path.Combine(Paths.DownloadContentFolderPath, CnnFilesPath, VersionFileName);
            var version = _versionReader.ReadVersionFromVersionFile(path);
            _log.DebugCallerData(ClassId, $"Path=[{path}]. Version=[{version}]");
            return version;
        }

        private Version GetInstalledVersion()
        {
            var path = Path.Combine(Paths.ContentNeuralClassifiersFolderPath, VersionFileName);
            var version = _versionReader.ReadVersionFromVersionFile(path);
            _log.DebugCallerData(ClassId, $"Path=[{path}]. Version=[{version}]");
            return version;
        }

        private bool UnzipServerFiles()
        {
            try
            {
                var localPath = Path.Combine(Paths.DownloadContentFolderPath, CnnFilesPath);
                // The old staging folder is cleared first because ZipFile.ExtractToDirectory
                // throws when a file it extracts already exists; the zip is deleted once
                // extraction succeeds.
                localPath.DeleteDirectory();
                ZipFile.ExtractToDirectory(_downloadedFile, localPath);
                File.Delete(_downloadedFile);
            }
            catch (Exception ex)
            {
                _log.WarnCallerData(ClassId, "Exception during unzipping files!", ex);
                return false;
            }

            return true;
        }

        private bool CopyFiles()
        {
            try
            {
                var localPath = Path.Combine(Paths.DownloadContentFolderPath, CnnFilesPath);
                // If the copy throws, the staging folder remains, and the next
                // DownloadAndPrepareFiles finds a matching staged version and retries only the
                // copy.
                localPath.CopyFolder(Paths.ContentNeuralClassifiersFolderPath);
                localPath.DeleteDirectory();
            }
            catch (Exception ex)
            {
                _log.WarnCallerData(ClassId, "Exception during updating files!", ex);
                return false;
            }

            return true;
        }
    }
}
