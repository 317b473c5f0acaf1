/*
 * Updates the main application from a zip package. It downloads the package, checks its MD5,
 * extracts it into a staging folder and swaps it into the application folder with a backup for
 * rollback. Each public check refetches the release descriptor into _serverVersion, which the
 * private checks and download steps then read. Update expects DownloadAndPrepareFiles to have
 * staged the files. It moves the installed files into a backup, copies them into a temporary
 * folder, overlays the staged files there and moves the result back. Cleanup deletes the zip and
 * staging folders and is also triggered by failed version or checksum checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Briteza.Common.Logging;
using Briteza.Phoenix.Updater.Models.Client;
using Briteza.Phoenix.Updater.Models.Helpers;
using Briteza.Phoenix.Updater.Utilities;
using Briteza.Phoenix.Updater.Utilities.Extensions;

namespace Briteza.Phoenix.Updater.Models.Workers
{
    internal class MainApplicationUpdateWorker : IDownloadWorker, IUpdateWorker
    {
        private const string ClassId = nameof(MainApplicationUpdateWorker);
        /// <summary>
        /// Name of the archive inside the zip folder; UnzipServerFiles deletes it after extraction.
        /// </summary>
        private const string DownloadFileName = "UpdatePackage.zip";
        /// <summary>
        /// Both working folders are created inside the application folder. The backup folder name
        /// is excluded when moving files into the backup, so the backup is not moved into itself.
        /// </summary>
        private const string BackupDirectoryName = "_backupDir";
        private const string TemporaryUpdateDirectoryName = "_updateDir";
        
        private readonly ILog _log;
        private readonly IServiceClient _client;
        private readonly IVersionReaderHelper _versionReader;
        private readonly string _downloadedFile = Path.Combine(Paths.DownloadZipPackageFolderPath, DownloadFileName);
        /// <summary>
        /// The staged copy of the launcher; Copy writes this file with a ".new" suffix so the
        /// launcher already in the application folder is not overwritten.
        /// </summary>
        private readonly string _downloadedLauncherPath = Path.Combine(Paths.DownloadUpdatePackageFolderPath, Paths.LauncherName);
        
        /// <summary>
        /// Last fetched release descriptor; every public check overwrites it before the private
        /// checks read it.
        /// </summary>
        private ServerVersionResponse _serverVersion;
        
        public MainApplicationUpdateWorker(ILog log, IServiceClient client)
        {
            _log = log;
            _client = client;
            _versionReader = new VersionReaderHelper(_log);
        }

        /// <summary>
        /// Succeeds when the server version differs from the installed one in either direction,
        /// because CheckIfInstalledVersionIsDifferent tests inequality rather than "newer".
        /// </summary>
        public bool CheckIfUpdateIsAvailable()
        {
            _serverVersion = GetServerVersion();
            
            return CheckServerVersion() &&
                   CheckIfInstalledVersionIsDifferent();
        }

        public bool CheckIfUpdateIsDownloadedAndPending()
        {
            _serverVersion = GetServerVersion();

            // Needs the registry flag, the staging folder, a valid descriptor and a matching
            // staged version. CheckDownloadedVersion may wipe the staged files as a side effect.
            return RegistryKeys.IsUpdateAvailable &&
                   Directory.Exists(Paths.DownloadUpdatePackageFolderPath) &&
                   CheckServerVersion() &&
                   CheckDownloadedVersion();
        }

        public bool DownloadAndPrepareFiles()
        {
            _serverVersion = GetServerVersion();

            if (!CheckServerVersion())
            {
                return false;
            }

            // Staged files that match the server version skip a new download. A mismatch has
            // already deleted both folders inside CheckDownloadedVersion, so the download below
            // starts from scratch.
            if (CheckDownloadedVersion())
            {
                _log.DebugCallerData(ClassId, "Update binaries are already downloaded and ready.");
                
                return true;
            }
            
            // The chain short-circuits: a failed download skips validation, and a failed
            // validation skips extraction.
            return DownloadServerFiles() &&
                   ValidateDownloadedServerFiles() &&
                   UnzipServerFiles();
        }

        public bool Cleanup()
        {
            try
            {
                Paths.DownloadZipPackageFolderPath.DeleteDirectory();
                Paths.DownloadUpdatePackageFolderPath.DeleteDirectory();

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
            // Cleanup runs only after a successful update; after a failure the staged files stay
            // on disk.
            return UpdateMainApplication() &&
                   Cleanup();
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

            if (_serverVersion.Version.ToVersion() == installedVersion)
            {
                _log.DebugCallerData(ClassId, "Skip: Server version is equal.");
                return false;
            }

            return true;
        }

        private bool CheckDownloadedVersion()
        {
            var path = Path.Combine(Paths.DownloadUpdatePackageFolderPath, Paths.ApplicationName);
            // When neither the staged application file nor the zip exists but the staging folder
            // has content, the staged files are accepted without a version check.
            if (!File.Exists(path) && !File.Exists(_downloadedFile) && !Paths.DownloadUpdatePackageFolderPath.IsDirectoryEmpty())
            {
                return true;
            }

            var downloadedVersion = GetDownloadedVersion();
            // Otherwise the staged assembly's version must equal the server version; on a mismatch
            // both download folders are deleted.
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
            
            // Recreating both folders removes leftovers from earlier attempts, so the later
            // extraction does not meet existing files, which ZipFile.ExtractToDirectory rejects.
            Paths.DownloadZipPackageFolderPath.RecreateDirectory();
            Paths.DownloadUpdatePackageFolderPath.RecreateDirectory();
            
            try
            {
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
            
            // A descriptor without a checksum is accepted with only a warning.
            if (string.IsNullOrEmpty(_serverVersion.Checksum))
            {
                _log.WarnCallerData(ClassId, "No checksum from server, ignoring validation.");

                return true;
            }

            // On an MD5 mismatch both download folders are deleted, so the next attempt downloads
            // again.
            if (!_downloadedFile.CheckMd5(_serverVersion.Checksum))
            {
                _log.WarnCallerData(ClassId, "Checksum validation failed, cleanup.");
                Cleanup();
                return false;
            }

            return true;
        }

        /// <summary>
        /// The order matters. The installed files are first moved into the backup, leaving the
        /// application folder nearly empty. The temporary folder is then built from a copy of that
        /// backup plus the staged files. Moving the temporary contents back therefore finds no name
        /// collisions. The backup stays intact until the final cleanup, so a failed step can be
        /// rolled back.
        /// </summary>
        private bool UpdateMainApplication()
        {
            _log.DebugCallerData(ClassId, "Updating.");
            
            var backupDirectoryPath = Path.Combine(Paths.ApplicationFolderPath, BackupDirectoryName);
            var temporaryUpdateDirectoryPath = Path.Combine(Paths.ApplicationFolderPath, TemporaryUpdateDirectoryName);
            // Set when rollback fails, so the finally block keeps the backup folder, which then
            // holds the only copy of the old files.
            var isBackupRestoreFailed = false;

            // A failed backup returns before the temporary copy is made, and neither working
            // folder needs the update step's cleanup.
            if (!BackupMainApplication(backupDirectoryPath) ||
                !CreateTemporaryUpdateCopyOfMainApplication(backupDirectoryPath, temporaryUpdateDirectoryPath))
            {
                return false;
            }

            try
            {
                _log.DebugCallerData(ClassId, "Copying new files over the temporary copy.");
                // Staged files overwrite same-named files in the temporary copy; the staged
                // launcher is written as a ".new" file.
                Copy(Paths.DownloadUpdatePackageFolderPath, temporaryUpdateDirectoryPath);
                
                _log.DebugCallerData(ClassId, "Moving the updated files back to main folder.");
                MoveDirectoryContent(temporaryUpdateDirectoryPath, Paths.ApplicationFolderPath);

                _log.InfoCallerData(ClassId, $"Update done. Application updated to version: [{_serverVersion.Version}].");
            }
            catch (Exception e)
            {
                _log.WarnCallerData(ClassId, "Failed to update main application!", e);
                // Rollback moves the backup contents back into the application folder.
                if (!RestoreBackup(backupDirectoryPath))
                {
                    _log.ErrorCallerData(ClassId, "Failed to restore backup, application might be corrupted!");
                    isBackupRestoreFailed = true;
                }

                return false;
            }
            finally
            {
                _log.DebugCallerData(ClassId, "Cleaning up.");
                if (!isBackupRestoreFailed)
                {
                    // After a successful update or a successful rollback the backup is no longer
                    // needed; the temporary folder is removed in every case.
                    backupDirectoryPath.DeleteDirectory();
                }
                temporaryUpdateDirectoryPath.DeleteDirectory();
            }

            return true;
        }

        private bool BackupMainApplication(string backupDirectoryPath)
        {
            try
            {
                backupDirectoryPath.CreateDirectory();
                // Only top-level entries are moved; subfolders go as whole units.
                MoveDirectoryContent(Paths.ApplicationFolderPath, backupDirectoryPath,
                    new[] { Paths.LauncherName }, // Skip launcher. It will be copied so it can be deleted/replaced during cleanup phase.
                    new[] { BackupDirectoryName }); // Skip backup directory so it won't be put into backup.

                return true;
            }
            catch (Exception e)
            {
                _log.WarnCallerData(ClassId, "Failed to backup current files!", e);
                // It may fail in the middle and leave some files.
                if (RestoreBackup(backupDirectoryPath))
                {
                    // Deleted only after a successful restore has emptied it; otherwise it keeps
                    // whatever files were moved so far.
                    backupDirectoryPath.DeleteDirectory();
                }
                return false;
            }
        }

        private bool RestoreBackup(string backupDirectoryPath)
        {
            try
            {
                MoveDirectoryContent(backupDirectoryPath, Paths.ApplicationFolderPath);
                
                return true;
            }
            catch (Exception e)
            {
                _log.ErrorCallerData(ClassId, "Failed to rollback the backup! The application might be in a corrupted state!", e);
                return false;
            }
        }

        /// <summary>
        /// The source is the backup folder. Copying rather than moving keeps the backup complete
        /// for RestoreBackup.
        /// </summary>
        private bool CreateTemporaryUpdateCopyOfMainApplication(string sourceDirectoryPath, string temporaryUpdateDirectoryPath)
        {
            try
            {
                temporaryUpdateDirectoryPath.CreateDirectory();
                Copy(sourceDirectoryPath, temporaryUpdateDirectoryPath);

                return true;
            }
            catch (Exception e)
            {
                _log.WarnCallerData(ClassId, "Failed to create temporary copy of main application!", e);
                // A partially built temporary folder is removed, so a later attempt starts from an
                // empty one.
                temporaryUpdateDirectoryPath.DeleteDirectory();
                
                return false;
            }
        }

        private ServerVersionResponse GetServerVersion()
        {
            return _client.GetCurrentVersion();
        }

        private Version GetDownloadedVersion()
        {
            var path = Path.Combine(Paths.DownloadUpdatePackageFolderPath, Paths.ApplicationName);
            var version = _versionReader.ReadVersionFromAssembly(path);
            _log.DebugCallerData(ClassId, $"Path=[{path}]. Version=[{version}]");
            return version;
        }

        private Version GetInstalledVersion()
        {
            var path = Paths.ApplicationPath;
            var version = _versionReader.ReadVersionFromAssembly(path);
            _log.DebugCallerData(ClassId, $"Path=[{path}]. Version=[{version}]");
            return version;
        }

        private bool UnzipServerFiles()
        {
            try
            {
                _log.DebugCallerData(ClassId, $"Unzip {_downloadedFile} to {Paths.DownloadUpdatePackageFolderPath}");
                
                // Extracts into the staging folder that DownloadServerFiles just recreated; the
                // zip is deleted only if extraction succeeded.
                ZipFile.ExtractToDirectory(_downloadedFile, Paths.DownloadUpdatePackageFolderPath);
                File.Delete(_downloadedFile);
            }
            catch (Exception e)
            {
                _log.WarnCallerData(ClassId, "Exception during unzipping files!", e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Moves only the top level: files one by one and subdirectories as whole trees. Skip names
        /// are matched case-insensitively against the bare name, not the path.
        /// </summary>
        private void MoveDirectoryContent(string from, string to, IEnumerable<string> filesToSkip = null, IEnumerable<string> directoriesToSkip = null)
        {
            var dir = new DirectoryInfo(from);

            foreach (var file in dir.EnumerateFiles())
            {
                if (filesToSkip == null ||
                    !filesToSkip.Any(e => file.Name.Equals(e, StringComparison.OrdinalIgnoreCase)))
                {
                    file.MoveTo(Path.Combine(to, file.Name));
                }
            }
            
            foreach (var subDir in dir.EnumerateDirectories())
            {
                if (directoriesToSkip == null ||
                    !directoriesToSkip.Any(e => subDir.Name.Equals(e, StringComparison.OrdinalIgnoreCase)))
                {
                    subDir.MoveTo(Path.Combine(to, subDir.Name));
                }
            }
        }

        /// <summary>
        /// Recursive: copies this folder's files, then repeats for each subfolder under a target
        /// folder of the same name.
        /// </summary>
        private void Copy(string from, string to)
        {
            var files = Directory.GetFiles(from).ToList();
            Copy(files, to);

            foreach (var subDir in Directory.GetDirectories(from))
            {
                Copy(subDir, Path.Combine(to, new DirectoryInfo(subDir).Name));
            }
        }

        private void Copy(IEnumerable<string> files, string to)
        {
            // Creates the target folder when missing, which is what makes the recursive call work
            // for new subfolders.
            Directory.CreateDirectory(to);
            foreach (var file in files)
            {
                var targetPath = Path.Combine(to, new FileInfo(file).Name);
                // Matches only when the exact staging launcher path is listed, i.e. when copying
                // from the staging folder root. For example, the staged "<launcher>" becomes
                // "<launcher>.new" in the target.
                if (file.Equals(_downloadedLauncherPath, StringComparison.OrdinalIgnoreCase))
                {
                    targetPath += ".new";
                }
                File.Copy(file, targetPath, true);
            }
        }
    }
}
