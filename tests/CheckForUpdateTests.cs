/*
 * End-to-end tests of Updater.CheckForUpdate against the shared UpdaterEnvironment. Each test
 * publishes releases with Publish, runs one check, then inspects the folders under Paths and the
 * IsUpdateAvailable registry flag. xUnit makes a new instance for each test, so the constructor's
 * Reset and its freshly written application file come before every test.
 */
using System;
using System.IO;
using System.Text;
using Xunit;
using Briteza.Common.Logging;
using Briteza.Phoenix.Updater.Models;
using Briteza.Phoenix.Updater.Models.Client;
using Briteza.Phoenix.Updater.Utilities;

namespace Briteza.Phoenix.Updater.Tests
{
    /// <summary>
    /// RuleTests is in the same collection, so xUnit never runs the two classes in parallel. Both
    /// change the same registry values and download folders.
    /// </summary>
    [Collection(UpdaterCollection.Name)]
    public class CheckForUpdateTests
    {
        private readonly ILog _log = new ConsoleLog("tests");
        private readonly UpdaterEnvironment _environment;

        public CheckForUpdateTests(UpdaterEnvironment environment)
        {
            _environment = environment;
            _environment.Reset();
            File.WriteAllBytes(Paths.ApplicationPath, UpdaterEnvironment.Assembly("2.0.0.0"));
        }

        [Fact]
        public void CheckDownloadsThePackageTheFeatureFlagsAndTheClassifiers()
        {
            _environment.Publish(ServiceUrls.CurrentPhoenixRelease, "2.1.0.0", "UpdatePackage.zip", UpdaterEnvironment.Zip(("ComputerControl.exe", UpdaterEnvironment.Assembly("2.1.0.0"))));
            _environment.Publish(ServiceUrls.CurrentFeatureFlags, "1.1.0", Constants.FeaturesConfigFileName, Encoding.UTF8.GetBytes("{\"Version\": \"1.1.0\"}"));
            _environment.Publish(ServiceUrls.CurrentFeatureFlagsEarlyAccess, "1.2.0", Constants.FeaturesConfigEarlyAccessFileName, Encoding.UTF8.GetBytes("{\"Version\": \"1.2.0\"}"));
            // The classifier zip holds a version file and one model file. The model file's text is
            // what the later assertion finds in the application's Content folder.
            _environment.Publish(ServiceUrls.NeuralClassifiersYolo, "3.0.0", "NeuralClassifiers.zip", UpdaterEnvironment.Zip(
                ("version.json", Encoding.UTF8.GetBytes("{\"Version\": \"3.0.0\"}")),
                ("yolov3-tiny.cfg", Encoding.UTF8.GetBytes("classifier"))));

            // A single synchronous call runs the whole check, where the service would run it on a
            // pool thread.
            new Engine.Updater(_log).CheckForUpdate();

            // The package ends up unpacked in the UpdatePackage download folder, next to the two
            // feature-flag files. The classifiers, by contrast, go straight into the application
            // folder.
            Assert.True(File.Exists(Path.Combine(Paths.DownloadUpdatePackageFolderPath, Paths.ApplicationName)));
            Assert.True(File.Exists(Path.Combine(Paths.DownloadUpdatePackageFolderPath, Constants.FeaturesConfigFileName)));
            Assert.True(File.Exists(Path.Combine(Paths.DownloadUpdatePackageFolderPath, Constants.FeaturesConfigEarlyAccessFileName)));
            Assert.Equal("classifier", File.ReadAllText(Path.Combine(Paths.ContentNeuralClassifiersFolderPath, "yolov3-tiny.cfg")));
            Assert.True(RegistryKeys.IsUpdateAvailable);
        }

        [Fact]
        public void CheckCompletesWhatAnInterruptedCheckLeftBehind()
        {
            // Mimics a check cut off midway: a zip left in ZipPackage, an unpacked file in
            // UpdatePackage and classifiers already unpacked in the Content download folder.
            Directory.CreateDirectory(Paths.DownloadZipPackageFolderPath);
            // The stale zip holds plain text, so ComputerControl.exe in UpdatePackage can only
            // come from the newly published release.
            File.WriteAllText(Path.Combine(Paths.DownloadZipPackageFolderPath, "UpdatePackage.zip"), "not unpacked");
            Directory.CreateDirectory(Paths.DownloadUpdatePackageFolderPath);
            File.WriteAllText(Path.Combine(Paths.DownloadUpdatePackageFolderPath, "data.txt"), "unpacked");
            var classifiers = Path.Combine(Paths.DownloadContentFolderPath, "Neural Classifiers");
            Directory.CreateDirectory(classifiers);
            File.WriteAllText(Path.Combine(classifiers, "version.json"), "{\"Version\": \"3.0.0\"}");
            File.WriteAllText(Path.Combine(classifiers, "yolov3-tiny.cfg"), "classifier");
            _environment.Publish(ServiceUrls.CurrentPhoenixRelease, "2.1.0.0", "UpdatePackage.zip", UpdaterEnvironment.Zip(("ComputerControl.exe", UpdaterEnvironment.Assembly("2.1.0.0"))));
            // This body is not a zip, so the classifier assertion passes only if the check reuses
            // the classifiers already downloaded instead of fetching these bytes.
            _environment.Publish(ServiceUrls.NeuralClassifiersYolo, "3.0.0", "NeuralClassifiers.zip", Encoding.UTF8.GetBytes("not downloaded"));

            new Engine.Updater(_log).CheckForUpdate();

            Assert.True(File.Exists(Path.Combine(Paths.DownloadUpdatePackageFolderPath, Paths.ApplicationName)));
            Assert.Equal("classifier", File.ReadAllText(Path.Combine(Paths.ContentNeuralClassifiersFolderPath, "yolov3-tiny.cfg")));
        }

        [Fact]
        public void CheckRunsAgainAfterOneThatFailedOnAnAnswerThatIsNotJson()
        {
            // The stub server sends a plain file at a route as the answer body, so the updater
            // route answers HTML instead of JSON.
            var route = Path.Combine(_environment.Releases, ServiceUrls.CurrentUpdater);
            // The route name can contain folders, which must exist before the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(route));
            File.WriteAllText(route, "<html>Service Unavailable</html>");
            var updater = new Engine.Updater(_log);
            // The same Updater instance is reused after this failure, so the second check shows a
            // failed check does not block the next one.
            Assert.ThrowsAny<Exception>(updater.CheckForUpdate);
            File.Delete(route);
            _environment.Publish(ServiceUrls.CurrentPhoenixRelease, "2.1.0.0", "UpdatePackage.zip", UpdaterEnvironment.Zip(("ComputerControl.exe", UpdaterEnvironment.Assembly("2.1.0.0"))));

            updater.CheckForUpdate();

            Assert.True(RegistryKeys.IsUpdateAvailable);
        }

        [Fact]
        public void PackageWithAWrongChecksumIsRemovedAndNoUpdateIsAvailable()
        {
            _environment.Publish(ServiceUrls.CurrentPhoenixRelease, "2.1.0.0", "UpdatePackage.zip", UpdaterEnvironment.Zip(("ComputerControl.exe", UpdaterEnvironment.Assembly("2.1.0.0"))));

            // The real client, aimed at the stub server, sits inside the wrapper, so only the
            // package checksum differs from what the server sent.
            new Engine.Updater(_log, new WrongChecksumClient(new ServiceClient(_log, _environment.ServerUrl))).CheckForUpdate();

            // A mismatch must remove both the downloaded zip and the folder it would be unpacked
            // into, and leave the flag false.
            Assert.False(Directory.Exists(Paths.DownloadZipPackageFolderPath));
            Assert.False(Directory.Exists(Paths.DownloadUpdatePackageFolderPath));
            Assert.False(RegistryKeys.IsUpdateAvailable);
        }

        [Fact]
        public void UpdaterInstallerNotNewerThanTheRunningUpdaterIsNotDownloaded()
        {
            // Not a package msiexec can install, so that a broken rule cannot end the test run.
            _environment.Publish(ServiceUrls.CurrentUpdater, "1.0.0", "UpdaterInstaller.msi", Encoding.UTF8.GetBytes("updater"));

            new Engine.Updater(_log).CheckForUpdate();

            // Without an Installer download folder, the 1.0.0 updater offer was turned down before
            // any download began.
            Assert.False(Directory.Exists(Paths.DownloadInstallerFolderPath));
        }

        /// <summary>
        /// The real client, with the update package's checksum spoiled.
        /// </summary>
        private class WrongChecksumClient : IServiceClient
        {
            private readonly IServiceClient _client;

            public WrongChecksumClient(IServiceClient client)
            {
                _client = client;
            }

            /// <summary>
            /// Each member but GetCurrentVersion forwards straight to the wrapped client.
            /// </summary>
            public bool UpdateUrl(string serverUrl) => _client.UpdateUrl(serverUrl);

            public ServerVersionResponse GetCurrentInstaller() => _client.GetCurrentInstaller();

            public ServerVersionResponse GetCurrentVersion()
            {
                // Only this answer is altered, so the package download itself succeeds and only
                // the checksum comparison can reject it.
                var response = _client.GetCurrentVersion();
                response.Checksum = "00000000000000000000000000000000";
                return response;
            }

            public ServerVersionResponse GetCurrentFeatureFlags() => _client.GetCurrentFeatureFlags();

            public ServerVersionResponse GetCurrentFeatureFlagsEarlyAccess() => _client.GetCurrentFeatureFlagsEarlyAccess();

            public ServerVersionResponse GetCurrentUpdater() => _client.GetCurrentUpdater();

            public ServerVersionResponse GetNeuralClassifiers() => _client.GetNeuralClassifiers();

            public void DownloadFile(string link, string destination) => _client.DownloadFile(link, destination);
        }
    }
}
