/*
 * Runs the updater inside the service host as a separate process and drives it through its
 * standard input. It checks that a pending launcher is swapped in and that the service stops on
 * request. Output lines arrive on the reader thread and become events that the test thread waits
 * on.
 */
using System;
using System.IO;
using System.Threading;
using Briteza.Phoenix.Updater.Models;
using Xunit;

namespace Briteza.Phoenix.Updater.Tests
{
    [Collection(UpdaterCollection.Name)]
    public class ServiceTests
    {
        private readonly UpdaterEnvironment _environment;

        public ServiceTests(UpdaterEnvironment environment)
        {
            _environment = environment;
        }

        [Fact]
        public void StartedServiceSwapsInTheNewLauncherOnSignal202AndStopsOn255()
        {
            _environment.Reset();
            var launcher = Path.Combine(_environment.App, "ComputerControl.Launcher.exe");
            File.WriteAllText(launcher, "old launcher");
            File.WriteAllText(launcher + ".new", "new launcher");
            // Both events are set from the output handler, which runs on another thread. Each wait
            // has a time limit, so a silent service fails the test instead of hanging it.
            var checkedOnce = new ManualResetEventSlim();
            var launcherUpdated = new ManualResetEventSlim();

            var host = _environment.Start("ServiceHost.exe", $"\"{Path.Combine(UpdaterEnvironment.BinFolder, "ComputerControl.Updater.exe")}\"", line =>
            {
                if (line.Contains("New update available"))
                {
                    checkedOnce.Set();
                }

                if (line.Contains("Launcher application updated successfully: [True]"))
                {
                    launcherUpdated.Set();
                }
            }, true);

            Assert.True(checkedOnce.Wait(TimeSpan.FromSeconds(60)), "The service did not check for updates on start.");
            // This is sent only after the start-up check has been logged. The asserts below expect
            // it to make the service copy the .new file over the launcher and delete the .new
            // file.
            host.StandardInput.WriteLine(ServiceSignals.LauncherShutdown);
            Assert.True(launcherUpdated.Wait(TimeSpan.FromSeconds(60)), "The launcher was not updated.");
            host.StandardInput.WriteLine(ServiceSignals.StopService);
            Assert.True(host.WaitForExit(60000), "The service did not stop.");

            Assert.Equal("new launcher", File.ReadAllText(launcher));
            Assert.False(File.Exists(launcher + ".new"));
        }
    }
}
