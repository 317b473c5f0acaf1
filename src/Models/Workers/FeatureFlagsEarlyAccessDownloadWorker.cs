/*
 * Does the same job as the standard feature-flags worker, but for the early-access variant. It
 * asks the service client for the early-access flags record, checks it against the early-access
 * config path, and downloads into the update package folder under the early-access file name.
 * _serverVersion is refreshed on every public call, and both the version check and the download
 * read it. Cleanup removes only the downloaded early-access file. Failures while downloading or
 * deleting become a logged warning and false. Exceptions from the server query or from reading the
 * installed version propagate to the caller.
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
    internal class FeatureFlagsEarlyAccessDownloadWorker : IDownloadWorker
    {
        #region Fields

        /// <summary>
        /// Distinguishes this worker's log entries from those of the standard feature-flags worker.
        /// </summary>
        private const string ClassId = "FeatureFlagsEarlyAccessDownloadWorker";
        private readonly ILog _log;
        private readonly IServiceClient _client;
        private readonly IVersionReaderHelper _versionReader;
        private ServerVersionResponse _serverVersion;
        /// <summary>
        /// Uses the early-access file name, so the early-access copy and the standard one can sit
        /// side by side in the same download folder.
        /// </summary>
        private readonly string _downloadedFile = Path.Combine(Paths.DownloadUpdatePackageFolderPath, Constants.FeaturesConfigEarlyAccessFileName);


        #endregion

        public FeatureFlagsEarlyAccessDownloadWorker(ILog log, IServiceClient client)
        {
            _log = log;
            _client = client;
            _versionReader = new VersionReaderHelper(_log);
        }

        #region IWorker

        public bool CheckIfUpdateIsAvailable()
        {
            _serverVersion = GetServerVersion();



            // If CheckServerVersion fails, evaluation stops there, so the comparison below never
            // touches a null record.
            return CheckServerVersion()  && CheckIfInstalledVersionIsDifferent();
        }

        public bool DownloadAndPrepareFiles()
        {
            // Refetched here instead of reused from the check; the download goes ahead on any
            // valid record, even when it matches the installed version.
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
                // An exception thrown during deletion is logged as a warning and reported as false
                // instead of propagating.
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
            // Covers both a missing response and an empty or whitespace version string; parse
            // failures are left to ToVersion later.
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

            // Compared as System.Version values, so "2.0.1" equals "2.0.1" while "2.0" does not; a
            // null on one side only makes them differ.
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
                // Creates the shared download folder on demand; if that fails, the method returns
                // false before any transfer starts.
                if (!Paths.DownloadUpdatePackageFolderPath.CreateDirectory())
                {
                    _log.WarnCallerData(ClassId, "Exception during downloading files!");
                    return false;
                }

                // The Url comes from the record checked just before in DownloadAndPrepareFiles.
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
            return _client.GetCurrentFeatureFlagsEarlyAccess();
        }
        private Version GetInstalledVersion()
        {
            // The early-access installed path, kept separate from the standard flags path so each
            // variant is versioned on its own.
            var installedFile = Paths.FeaturesConfigEarlyAccessPath;
            var version = _versionReader.ReadVersionFromVersionFile(installedFile);
            _log.DebugCallerData(ClassId, $"Path=[{installedFile}]. Version=[{version}]");
            return version;
        }




        #endregion


    }
}
