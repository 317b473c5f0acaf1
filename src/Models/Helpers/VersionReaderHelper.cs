/*
 * Reads a Version from one of four sources: an assembly's metadata, an MSI's Property table, the
 * Windows uninstall registry entries, or a JSON version file. No method throws; a missing file or
 * any exception is logged as a warning and returns an empty Version (0.0). Registry lookups go
 * through FindApplicationKey, which scans one registry view per call.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Deployment.WindowsInstaller.Linq;
using Microsoft.Win32;
using Briteza.Common.Logging;
using Briteza.Phoenix.Updater.Utilities.Extensions;

namespace Briteza.Phoenix.Updater.Models.Helpers
{
  public class VersionReaderHelper : IVersionReaderHelper
  {
    private const string UninstallRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private readonly ILog _log;

    public VersionReaderHelper(ILog log)
    {
      _log = log;
    }

    [ExcludeFromCodeCoverage]
    public Version ReadVersionFromAssembly(string path)
    {
      if (!File.Exists(path))
      {
        _log.WarnCallerData(GetType().Name, $"Assembly file [{path}] doesn't exist!", null, nameof(ReadVersionFromAssembly));
        return new Version();
      }

      try
      {
        // GetAssemblyName reads the version from the file's manifest without loading the assembly
        // into the process.
        return AssemblyName.GetAssemblyName(path).Version;
      }
      catch (Exception exception)
      {
        _log.WarnCallerData(GetType().Name, $"Exception during reading assembly version! Assembly=[{path}].", exception, nameof(ReadVersionFromAssembly));
        return new Version();
      }
    }

    [ExcludeFromCodeCoverage]
    public Version ReadVersionFromInstaller(string path)
    {
      if (!File.Exists(path))
      {
        _log.WarnCallerData(GetType().Name, $"Installer file [{path}] doesn't exist!", null, nameof(ReadVersionFromInstaller));
        return new Version();
      }

      try
      {
        // The package is opened read-only so it is never modified, and the database is disposed
        // before returning.
        using (var db = new QDatabase(path, DatabaseOpenMode.ReadOnly))
        {
          // Takes the first ProductVersion row from the MSI Property table; if there is none,
          // FirstOrDefault gives null, and that null is still passed to ToVersion.
          return db.Properties.Where(x => x.Property == "ProductVersion").Select(x => x.Value).AsEnumerable().FirstOrDefault().ToVersion();
        }
      }
      catch (Exception exception)
      {
        _log.WarnCallerData(GetType().Name, $"Exception during reading installer version! Assembly=[{path}].", exception, nameof(ReadVersionFromInstaller));
        return new Version();
      }
    }

    [ExcludeFromCodeCoverage]
    public Version ReadVersionFromRegistry(string name)
    {
      try
      {
        // The 32-bit view is searched first, and the 64-bit view only when that gives no usable
        // string, so a match in both views returns the 32-bit entry's version.
        var versionString = FindApplicationKey(RegistryView.Registry32, name);
        if (versionString.IsWhitespace())
        {
          versionString = FindApplicationKey(RegistryView.Registry64, name);
        }

        return versionString.ToVersion();
      }
      catch (Exception exception)
      {
        _log.WarnCallerData(GetType().Name, $"Exception during reading installed application from registry! Application=[{name}].", exception, nameof(ReadVersionFromRegistry));
        return new Version();
      }
    }

    [ExcludeFromCodeCoverage]
    public Version ReadVersionFromVersionFile(string path)
    {
      if (!File.Exists(path))
      {
        _log.WarnCallerData(GetType().Name, $"Version file [{path}] doesn't exist!", null, nameof(ReadVersionFromVersionFile));
        return new Version();
      }

      try
      {
        // The file must hold JSON that deserializes to VersionData; malformed content lands in the
        // catch and yields 0.0.
        return File.ReadAllText(path).FromJson<VersionData>().Version.ToVersion();
      }
      catch (Exception exception)
      {
        _log.WarnCallerData(GetType().Name, $"Exception during reading version file! File=[{path}].", exception, nameof(ReadVersionFromVersionFile));
        return new Version();
      }
    }

    [ExcludeFromCodeCoverage]
    private string FindApplicationKey(RegistryView registryView, string name)
    {
      using (var baseRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
      using (var uninstallRegistryKey = baseRegistryKey.OpenSubKey(UninstallRegistryPath))
      {
        if (uninstallRegistryKey == null)
        {
          return null;
        }

        // The registry sets the subkey order, so when DisplayNames are duplicated, this code does
        // not control which entry wins.
        foreach (var key in uninstallRegistryKey.GetSubKeyNames())
        {
          using (var appKey = uninstallRegistryKey.OpenSubKey(key))
          {
            if (appKey.ReadRegistryKey("DisplayName") == name)
            {
              return appKey.ReadRegistryKey("DisplayVersion");
            }
          }
        }
      }

      return null;
    }
  }
}
