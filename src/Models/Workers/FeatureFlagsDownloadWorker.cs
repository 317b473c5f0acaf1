/*
 * Keeps the installed feature-flags config file in step with the one the server offers. Each
 * public call first asks the service client for the current feature-flags version record and
 * stores it in _serverVersion. The update check compares that record's version with the one read
 * from the installed config file. The download step saves the file at the record's Url into the
 * update package folder, and Cleanup deletes that copy. Download and delete errors are caught,
 * logged as warnings and returned as false, but the server query and the installed-version read
 * sit outside any try block.
 */
using System;
using System.IO;
using System.ServiceProcess;
using Briteza.Common.Logging;
using Briteza.Phoenix.Updater.Models.Client;
using Briteza.Phoenix.Updater.Models.Helpers;
using Briteza.Phoenix.Updater.Utilities;
using Briteza.Phoenix.Updater.Utilities.Extensions;

namespace Briteza.Phoenix.Updater.Models.Workers
{
    internal class FeatureFlagsDownloadWorker : IDownloadWorker
    {
        #region Fields

        /// <summary>
        /// Tag passed to every log call so entries from this worker can be told apart.
        /// </summary>
        private const string ClassId = "FeatureFlagsDownloadWorker";
        private readonly ILog _log;
        private readonly IServiceClient _client;
        private readonly IVersionReaderHelper _versionReader;
        /// <summary>
        /// Overwritten by each public call, so the check and the download each work from a response
        /// fetched in that same call.
        /// </summary>
        private ServerVersionResponse _serverVersion;
        /// <summary>
        /// Fixed target computed once per instance; DownloadServerFile writes here and Cleanup
        /// deletes here, so the two stay in agreement.
        /// </summary>
        private readonly string _downloadedFile = Path.Combine(Paths.DownloadUpdatePackageFolderPath, Constants.FeaturesConfigFileName);
        

        #endregion

        public FeatureFlagsDownloadWorker(ILog log, IServiceClient client)
        {
            _log = log;
            _client = client;
            _versionReader = new VersionReaderHelper(_log);
        }

        #region IWorker

        public bool CheckIfUpdateIsAvailable()
        {
            _serverVersion = GetServerVersion();



            // The && short-circuits, so a null record or blank version never reaches the
            // installed-version comparison, which dereferences _serverVersion.
            return CheckServerVersion()  && CheckIfInstalledVersionIsDifferent();
        }

        public bool DownloadAndPrepareFiles()
        {
            // Fetches afresh instead of relying on an earlier CheckIfUpdateIsAvailable call, and
            // downloads whenever the record is valid, without comparing against the installed
            // version.
            _serverVersion = GetServerVersion();
            if (!CheckServerVersion())
            {
                return false;
            }
            
            return DownloadServerFile();



        }

        public bool Cleanup()
        {
            try
            {
                _downloadedFile.DeleteFile();
                return true;
            }
            catch (Exception ex)
            {
                _log.WarnCallerData(ClassId, "Exception during cleanup!", ex);
                return false;
            }
        }

        #endregion

        #region CheckVersion

        private bool CheckServerVersion()
        {
            // A null record and a version made only of whitespace both count as invalid; a version
            // that is present but unparseable still passes here.
            if (_serverVersion == null || _serverVersion.Version.IsWhitespace())
            {
                _log.WarnCallerData(ClassId, "Invalid version!");
                return false;
            }
            return true;
        }

        #endregion

        private bool CheckIfInstalledVersionIsDifferent()
        {
            var installedVersion = GetInstalledVersion();
            var serverVersion = _serverVersion.Version.ToVersion();

            // System.Version equality compares each component, so "1.2" and "1.2.0" are unequal
            // because one has no build number; if exactly one side is null they are unequal and an
            // update is reported.
            if (serverVersion == installedVersion)
            {
                _log.DebugCallerData(ClassId, "Skip: Versions are same.");
                return false;
            }

            return true;
        }



        #region Downloads

        #region Download main executables

        private bool DownloadServerFile()
        {
            var serverFile = _serverVersion.Url;
            _log.DebugCallerData(ClassId, $"ServerFilePath=[{serverFile}]");
            try
            {
                // The folder must exist before the client writes into it; a false result ends the
                // download with a warning.
                if (!Paths.DownloadUpdatePackageFolderPath.CreateDirectory())
                {
                    _log.WarnCallerData(ClassId, "Exception during downloading files!");
                    return false;
                }

                // Any exception from the transfer lands in the catch below and becomes false.
                _client.DownloadFile(serverFile, _downloadedFile);
            }
            catch (Exception ex)
            {
                _log.WarnCallerData(ClassId, "Exception during downloading files!", ex);
                return false;
            }

            return true;
        }
        #endregion

        #endregion

        #region ReadVersion

        private ServerVersionResponse GetServerVersion()
        {
            return _client.GetCurrentFeatureFlags();
        }
        private Version GetInstalledVersion()
        {
            // Reads the installed copy rather than anything in the download folder.
            var installedFile = Paths.FeaturesConfigPath;
            var version = _versionReader.ReadVersionFromVersionFile(installedFile);
            _log.DebugCallerData(ClassId, $"Path=[{installedFile}]. Version=[{version}]");
            return version;
        }




        #endregion


    }
}
