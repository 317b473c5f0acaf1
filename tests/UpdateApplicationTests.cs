using System;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;
using Briteza.Common.Logging;
using Briteza.Phoenix.Updater.Models.Client;
using Briteza.Phoenix.Updater.Utilities;

namespace Briteza.Phoenix.Updater.Tests
{
    [Collection(UpdaterCollection.Name)]
    public class UpdateApplicationTests
    {
        private readonly ILog _log = new ConsoleLog("tests");
        private readonly UpdaterEnvironment _environment;

        public UpdateApplicationTests(UpdaterEnvironment environment)
        {
            _environment = environment;
            _environment.Reset();
            File.WriteAllBytes(Paths.ApplicationPath, UpdaterEnvironment.Assembly("2.0.0.0"));
            File.WriteAllText(Paths.LauncherPath, "old launcher");
            File.WriteAllText(Path.Combine(_environment.App, "data.txt"), "old data");
            Directory.CreateDirectory(Path.Combine(_environment.App, "Content"));
            File.WriteAllText(Path.Combine(_environment.App, "Content", "content.txt"), "old content");
        }

        [Fact]
        public void UpdatePackageReplacesTheApplicationsFilesAndLeavesTheNewLauncherBeside()
        {
            PublishPackage(("data.txt", Encoding.UTF8.GetBytes("new data")), ("ComputerControl.Launcher.exe", Encoding.UTF8.GetBytes("new launcher")));
            var updater = new Engine.Updater(_log);
            updater.CheckForUpdate();

            updater.UpdateApplication();

            // Files absent from the package, such as Content/content.txt, survive. The packaged
            // launcher is left as a .new file beside the old one, which the service swaps in
            // later. The download folders and the update flag are cleared.
            Assert.Equal(new Version(2, 1, 0, 0), AssemblyName.GetAssemblyName(Paths.ApplicationPath).Version);
            Assert.Equal("new data", File.ReadAllText(Path.Combine(_environment.App, "data.txt")));
            Assert.Equal("old content", File.ReadAllText(Path.Combine(_environment.App, "Content", "content.txt")));
            Assert.Equal("old launcher", File.ReadAllText(Paths.LauncherPath));
            Assert.Equal("new launcher", File.ReadAllText(Paths.LauncherPath + ".new"));
            Assert.False(Directory.Exists(Paths.DownloadZipPackageFolderPath));
            Assert.False(Directory.Exists(Paths.DownloadUpdatePackageFolderPath));
            Assert.False(RegistryKeys.IsUpdateAvailable);
        }

        [Fact]
        public void FailedUpdateFromThePackageRestoresTheApplicationsFiles()
        {
            // A folder where the application has a file cannot be copied in.
            PublishPackage(("Content/content.txt", Encoding.UTF8.GetBytes("new content")), ("data.txt/data.txt", Encoding.UTF8.GetBytes("new data")));
            var updater = new Engine.Updater(_log);
            updater.CheckForUpdate();

            updater.UpdateApplication();

            Assert.Equal(new Version(2, 0, 0, 0), AssemblyName.GetAssemblyName(Paths.ApplicationPath).Version);
            Assert.Equal("old data", File.ReadAllText(Path.Combine(_environment.App, "data.txt")));
            Assert.Equal("old content", File.ReadAllText(Path.Combine(_environment.App, "Content", "content.txt")));
            Assert.Equal(new[] { "Content" }, Array.ConvertAll(Directory.GetDirectories(_environment.App), Path.GetFileName));
        }

        [Theory]
        [InlineData("_updateDir")]
        [InlineData("_backupDir")]
        public void BackupThatCannotBeRestoredIsKept(string folderLeftByAnInterruptedUpdate)
        {
            // Simulates an earlier update that stopped midway and left a working folder holding an
            // older data.txt. For either folder name, the run must end with a _backupDir that
            // still holds data.txt.
            Directory.CreateDirectory(Path.Combine(_environment.App, folderLeftByAnInterruptedUpdate));
            File.WriteAllText(Path.Combine(_environment.App, folderLeftByAnInterruptedUpdate, "data.txt"), "older data");
            PublishPackage(("data.txt", Encoding.UTF8.GetBytes("new data")));
            var updater = new Engine.Updater(_log);
            updater.CheckForUpdate();

            updater.UpdateApplication();

            Assert.True(File.Exists(Path.Combine(_environment.App, "_backupDir", "data.txt")));
        }

        [Fact]
        public void NewerInstallerIsRunThroughMsiexecWithItsLogInTheLogsFolder()
        {
            // An uninstall entry at 2.0.0 makes the published 2.1.0 installer newer, so the check
            // must raise the update flag. Installing then leaves an msiexec log in the logs folder
            // and removes the downloaded installer.
            _environment.SetInstalledVersion("2.0.0");
            _environment.Publish(ServiceUrls.CurrentPhoenixInstaller, "2.1.0", "ComputerControlInstaller.msi", UpdaterEnvironment.Installer("2.1.0"));
            var updater = new Engine.Updater(_log);
            updater.CheckForUpdate();
            Assert.True(RegistryKeys.IsUpdateAvailable);

            updater.UpdateApplication();

            Assert.Contains("ProductVersion: 2.1.0", File.ReadAllText(Path.Combine(Paths.LogsPath, "ComputerControl.Msi.log")));
            Assert.Empty(Directory.GetFiles(Paths.DownloadInstallerFolderPath));
        }

        [Fact]
        public void UpdaterKeepsRunningWhenItsOwnInstallerFails()
        {
            // These bytes are not an installer package. The test passes only if CheckForUpdate
            // returns and the failure shows up in the updater's msiexec log instead of as an
            // exception.
            _environment.Publish(ServiceUrls.CurrentUpdater, "2.0.0", "UpdaterInstaller.msi", Encoding.UTF8.GetBytes("not an installer"));

            new Engine.Updater(_log).CheckForUpdate();

            Assert.Contains("Cannot open package", File.ReadAllText(Path.Combine(Paths.LogsPath, "ComputerControl.Updater.Msi.log")));
        }

        private void PublishPackage(params (string Name, byte[] Content)[] files)
        {
            var entries = new (string, byte[])[files.Length + 1];
            entries[0] = ("ComputerControl.exe", UpdaterEnvironment.Assembly("2.1.0.0"));
            files.CopyTo(entries, 1);
            _environment.Publish(ServiceUrls.CurrentPhoenixRelease, "2.1.0.0", "UpdatePackage.zip", UpdaterEnvironment.Zip(entries));
        }
    }
}
