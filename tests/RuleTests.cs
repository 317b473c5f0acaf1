/*
 * Rule tests in the same xUnit collection as CheckForUpdateTests. One theory checks which download
 * worker ApplicationUpdateSelector picks for given installed, installer and package versions. The
 * other checks that CheckForUpdate stops with a logged warning when validation fails. Each case
 * resets the shared environment itself, since the constructor does not.
 */
using System;
using System.IO;
using Xunit;
using Briteza.Common.Logging;
using Briteza.Phoenix.Updater.Models.Client;
using Briteza.Phoenix.Updater.Models.Helpers;
using Briteza.Phoenix.Updater.Models.Workers;
using Briteza.Phoenix.Updater.Utilities;

namespace Briteza.Phoenix.Updater.Tests
{
    [Collection(UpdaterCollection.Name)]
    public class RuleTests
    {
        private readonly ILog _log = new ConsoleLog("tests");
        private readonly UpdaterEnvironment _environment;

        public RuleTests(UpdaterEnvironment environment)
        {
            _environment = environment;
        }

        [Theory]
        [InlineData("1.0.0", "2.0.0", "2.0.0.0", typeof(MainApplicationInstallerWorker))]
        [InlineData("2.0.0", "2.0.0", "1.5.0.0", null)]
        [InlineData("3.0.0", null, "2.5.0.0", null)]
        [InlineData("2.0.0", "2.0.0", "2.1.0.0", typeof(MainApplicationUpdateWorker))]
        public void SelectorTakesTheInstallerOnlyWhenNewerAndNeverAnOlderPackage(string installed, string installer, string package, Type expected)
        {
            _environment.Reset();
            _environment.SetInstalledVersion(installed);
            if (installer != null)
            {
                _environment.Publish(ServiceUrls.CurrentPhoenixInstaller, installer, "ComputerControlInstaller.msi", new byte[1]);
            }

            _environment.Publish(ServiceUrls.CurrentPhoenixRelease, package, "UpdatePackage.zip", new byte[1]);

            var worker = new ApplicationUpdateSelector(_log, new ServiceClient(_log, _environment.ServerUrl)).GetDownloadWorker();

            // A null expected type matches a null worker through worker?.GetType().
            Assert.Equal(expected, worker?.GetType());
        }

        /// <summary>
        /// Cases: no install path with a working server URL, an install path with no URL, and a URL
        /// that cannot be parsed. Only the last one gives the configuration warning.
        /// </summary>
        [Theory]
        [InlineData(false, "server", "Product is not properly installed!")]
        [InlineData(true, null, "Product is not properly installed!")]
        [InlineData(true, "not a url", "Client is not properly configured!")]
        public void CheckForUpdateOnlyLogsWhenValidationFails(bool installPath, string serverUrl, string warning)
        {
            _environment.Reset(installPath);
            // "server" stands for the stub server's URL; every other value, null included, is
            // written as it is.
            _environment.SetServerUrl(serverUrl == "server" ? _environment.ServerUrl : serverUrl);
            _environment.Publish(ServiceUrls.CurrentPhoenixRelease, "2.0.0.0", "UpdatePackage.zip", new byte[1]);
            // A 9.0.0 updater release is also on offer, so a check that got past validation would
            // have something to download and the folder assertion would fail.
            _environment.Publish(ServiceUrls.CurrentUpdater, "9.0.0", "UpdaterInstaller.msi", new byte[1]);
            var output = new StringWriter();
            var console = Console.Out;
            // ConsoleLog writes through Console.Out, so swapping it captures the warning text.
            Console.SetOut(output);

            try
            {
                new Engine.Updater(_log).CheckForUpdate();
            }
            finally
            {
                // Restored in finally, so a throwing check cannot leave later tests writing into
                // this StringWriter.
                Console.SetOut(console);
            }

            Assert.Contains(warning, output.ToString());
            // Failed validation must leave neither a download folder nor the update flag behind.
            Assert.False(Directory.Exists(Paths.DownloadFolderPath));
            Assert.False(RegistryKeys.IsUpdateAvailable);
        }
    }
}
