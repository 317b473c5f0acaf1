/*
 * Provides one fixture shared by every updater test: a temporary root holding a Mono registry, a
 * releases folder and an application folder, plus an update server process on a free loopback
 * port. Test classes join the collection named by UpdaterCollection.Name, so xUnit builds one
 * UpdaterEnvironment for all of them and disposes it afterwards. Parallel runs are disabled
 * because the fixture changes process-wide environment variables, the registry and shared folders.
 * Tests call Reset, lay out state with Publish, SetInstalledVersion and the static builders, then
 * run programs through Start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using Briteza.Phoenix.Updater.Utilities;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Briteza.Phoenix.Updater.Tests
{
    [CollectionDefinition(Name)]
    public class UpdaterCollection : ICollectionFixture<UpdaterEnvironment>
    {
        public const string Name = "updater";
    }

    /// <summary>
    /// A scratch registry, the stubs on PATH, an application folder and the update server stand-in
    /// on loopback serving a releases folder.
    /// </summary>
    public sealed class UpdaterEnvironment : IDisposable
    {
        private const string KeyPath = @"SOFTWARE\Tobii Peltemex\Computer Control";
        private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ComputerControl";

        /// <summary>
        /// A fresh GUID per run keeps separate runs from sharing folders. Dispose deletes
        /// everything under this root.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "updater-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Process _server;

        public UpdaterEnvironment()
        {
            // Processes started through Start inherit these variables, so the programs under test
            // read the scratch registry and find the stubs ahead of the rest of PATH.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(_root, "registry"));
            var stubs = Path.GetFullPath(Path.Combine(BinFolder, "..", "..", "..", "..", "stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            // Binding port 0 lets the system pick a free port. The listener is stopped at once so
            // the server process can bind that port, which ServerUrl keeps.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ServerUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();

            Directory.CreateDirectory(Releases);
            var serving = new ManualResetEventSlim();
            // Any line of server output counts as ready. Without this wait, tests could reach the
            // server before it listens.
            _server = Start("UpdateServer.exe", $"\"{Releases}\" {ServerUrl}", line => serving.Set());
            Assert.True(serving.Wait(TimeSpan.FromSeconds(30)), "The update server did not start.");
        }

        public static string BinFolder => AppDomain.CurrentDomain.BaseDirectory;

        public string ServerUrl { get; }

        public string Releases => Path.Combine(_root, "releases");

        public string App => Path.Combine(_root, "app");

        /// <summary>
        /// Empties the releases, the application folder, the updater's downloads and logs, and the
        /// registry, then sets ServerUrl and, where asked, InstallPath.
        /// </summary>
        public void Reset(bool installPath = true)
        {
            // The download and log folders come from Paths, so clearing them removes whatever an
            // earlier test's updater run left there.
            foreach (var folder in new[] { Releases, App, Paths.DownloadFolderPath, Paths.LogsPath })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }

            Directory.CreateDirectory(Releases);
            Directory.CreateDirectory(App);
            // Passing false means no error is raised when the key is missing. Deleting the parent
            // of KeyPath drops every value written by earlier tests before the fresh key is
            // created.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Tobii Peltemex", false);
            Registry.LocalMachine.DeleteSubKeyTree(UninstallPath, false);
            using (var key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                if (installPath)
                {
                    key.SetValue("InstallPath", App);
                }

                key.SetValue("ServerUrl", ServerUrl);
                // Mono keeps registry writes in memory until a flush; the service may run in another process.
                key.Flush();
            }
        }

        public void SetServerUrl(string serverUrl)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                // The old value is removed first, so passing null leaves the key with no ServerUrl
                // at all.
                key.DeleteValue("ServerUrl", false);
                if (serverUrl != null)
                {
                    key.SetValue("ServerUrl", serverUrl);
                }
            }
        }

        /// <summary>
        /// Records the application as installed at this version, as its installer would.
        /// </summary>
        public void SetInstalledVersion(string version)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallPath))
            {
                key.SetValue("DisplayName", ProductType.InstalledName);
                key.SetValue("DisplayVersion", version);
            }
        }

        public void Publish(string route, string version, string fileName, byte[] content)
        {
            // Files land in releases/route/version/fileName, the folder the server process was
            // started on. A second Publish with the same route and version adds a file beside the
            // first.
            var folder = Path.Combine(Releases, route, version);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, fileName), content);
        }

        public Process Start(string exe, string arguments, Action<string> onOutput, bool redirectInput = false)
        {
            // Each exe is taken from the test output folder and run through mono. Standard output
            // is always redirected; standard input is redirected only when asked, so tests can
            // send signals.
            var process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(BinFolder, exe)}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = redirectInput
            });
            // The handler is attached before BeginOutputReadLine so that no early line is missed.
            // The null Data raised when the stream closes is filtered out.
            process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                {
                    onOutput(e.Data);
                }
            };
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>
        /// Writes an empty assembly carrying the version, as a build stamps it.
        /// </summary>
        public static byte[] Assembly(string version)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var name = new AssemblyName("ComputerControl") { Version = new Version(version) };
            // Save access writes the assembly into the temporary folder. Naming the module's file
            // ComputerControl.exe makes Save produce that file, whose bytes are read back before
            // the folder is deleted.
            var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, folder);
            builder.DefineDynamicModule(name.Name, "ComputerControl.exe");
            builder.Save("ComputerControl.exe");
            var bytes = File.ReadAllBytes(Path.Combine(folder, "ComputerControl.exe"));
            Directory.Delete(folder, true);
            return bytes;
        }

        /// <summary>
        /// Builds an installer package of the application with wixl.
        /// </summary>
        public static byte[] Installer(string version)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(folder, "app.txt"), version);
            // The Product Version becomes the package's ProductVersion, which the installer test
            // later finds in the msiexec log. The only installed file is app.txt, which holds the
            // version.
            File.WriteAllText(Path.Combine(folder, "app.wxs"), $@"<?xml version=""1.0""?>
<Wix xmlns=""http://schemas.microsoft.com/wix/2006/wi"">
  <Product Id=""*"" Name=""{ProductType.InstalledName}"" Language=""1033"" Version=""{version}"" Manufacturer=""Tobii Peltemex"" UpgradeCode=""6f1d3a52-8a4e-4c1b-9a57-3f0c2d4e5b61"">
    <Package InstallerVersion=""200"" Compressed=""yes"" />
    <Media Id=""1"" Cabinet=""app.cab"" EmbedCab=""yes"" />
    <Directory Id=""TARGETDIR"" Name=""SourceDir"">
      <Directory Id=""INSTALLDIR"" Name=""ComputerControl"">
        <Component Id=""App"" Guid=""0b6c8a2e-5d41-4f7a-8e3b-2c9d1f6a7e40""><File Id=""App"" Source=""app.txt"" /></Component>
      </Directory>
    </Directory>
    <Feature Id=""Main"" Level=""1""><ComponentRef Id=""App"" /></Feature>
  </Product>
</Wix>");
            // A non-zero exit from wixl fails whichever test asked for the installer.
            using (var wixl = Process.Start(new ProcessStartInfo("wixl", "-o app.msi app.wxs") { WorkingDirectory = folder, UseShellExecute = false }))
            {
                wixl.WaitForExit();
                Assert.Equal(0, wixl.ExitCode);
            }

            var bytes = File.ReadAllBytes(Path.Combine(folder, "app.msi"));
            Directory.Delete(folder, true);
            return bytes;
        }

        public static byte[] Zip(params (string Name, byte[] Content)[] entries)
        {
            using (var stream = new MemoryStream())
            {
                // The archive is disposed before ToArray because the zip's central directory is
                // written only when the archive closes.
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    foreach (var entry in entries)
                    {
                        using (var entryStream = zip.CreateEntry(entry.Name).Open())
                        {
                            entryStream.Write(entry.Content, 0, entry.Content.Length);
                        }
                    }
                }

                return stream.ToArray();
            }
        }

        public void Dispose()
        {
            // The server is killed and awaited so that no process is still running when the root
            // is deleted.
            _server.Kill();
            _server.WaitForExit();
            Directory.Delete(_root, true);
        }
    }
}
