// Stand-in for Windows Installer's database API (the WiX DTF members the updater calls), which
// only forwards to msi.dll, a Windows library: the package's Property table is read with
// Debian's msitools (`msiinfo export <msi> Property`).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum DatabaseOpenMode
    {
        ReadOnly
    }
}

namespace Microsoft.Deployment.WindowsInstaller.Linq
{
    public class PropertyRow
    {
        public string Property { get; set; }

        public string Value { get; set; }
    }

    public class QDatabase : IDisposable
    {
        public QDatabase(string filePath, DatabaseOpenMode mode)
        {
            var startInfo = new ProcessStartInfo("msiinfo", $"export \"{filePath}\" Property")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"Cannot open installer database [{filePath}].");
                }

                // The first three lines name the columns, their types and the table's key.
                Properties = output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                    .Skip(3)
                    .Select(line => line.Split(new[] { '\t' }, 2))
                    .Select(cells => new PropertyRow { Property = cells[0], Value = cells.Length > 1 ? cells[1] : string.Empty })
                    .ToList();
            }
        }

        public IEnumerable<PropertyRow> Properties { get; }

        public void Dispose()
        {
        }
    }
}
