/*
 * Every path is recomputed on each read, so a change to the registry's install path takes effect
 * at once without a restart. Application paths hang off that registry value, and working folders
 * hang off the folder of the running updater assembly.
 */
using System.IO;
using System.Reflection;

namespace Briteza.Phoenix.Updater.Utilities
{
    /// <summary>
    /// The application's files lie in the folder the registry names; downloads and logs lie beside
    /// the updater, outside the application folder that a package update moves.
    /// </summary>
    internal static class Paths
    {
        public const string ApplicationName = "ComputerControl.exe";
        public const string LauncherName = "ComputerControl.Launcher.exe";

        /// <summary>
        /// With no InstallPath value this is empty, and the paths below become relative:
        /// ApplicationPath is then just "ComputerControl.exe", resolved against the current
        /// directory.
        /// </summary>
        public static string ApplicationFolderPath => RegistryKeys.InstallPath ?? string.Empty;
        public static string ApplicationPath => Path.Combine(ApplicationFolderPath, ApplicationName);
        public static string LauncherPath => Path.Combine(ApplicationFolderPath, LauncherName);
        public static string FeaturesConfigPath => Path.Combine(ApplicationFolderPath, Constants.FeaturesConfigFileName);
        public static string FeaturesConfigEarlyAccessPath => Path.Combine(ApplicationFolderPath, Constants.FeaturesConfigEarlyAccessFileName);
        public static string ContentNeuralClassifiersFolderPath => Path.Combine(ApplicationFolderPath, "Content", "Neural Classifiers");

        /// <summary>
        /// The full path of the assembly that contains this class.
        /// </summary>
        public static string UpdaterPath => Assembly.GetExecutingAssembly().Location;
        /// <summary>
        /// Each Download* folder nests under this one, so deleting it clears every download at
        /// once.
        /// </summary>
        public static string DownloadFolderPath => Path.Combine(UpdaterFolderPath, "Downloads");
        public static string DownloadInstallerFolderPath => Path.Combine(DownloadFolderPath, "Installer");
        public static string DownloadZipPackageFolderPath => Path.Combine(DownloadFolderPath, "ZipPackage");
        public static string DownloadUpdatePackageFolderPath => Path.Combine(DownloadFolderPath, "UpdatePackage");
        public static string DownloadContentFolderPath => Path.Combine(DownloadFolderPath, "Content");
        public static string LogsPath => Path.Combine(UpdaterFolderPath, "Logs");

        /// <summary>
        /// The folder part of UpdaterPath, e.g. "a\b\Updater.exe" gives "a\b".
        /// </summary>
        private static string UpdaterFolderPath => Path.GetDirectoryName(UpdaterPath);
    }
}
