/*
 * Picks the worker that handles the main application's update by comparing four versions: the one
 * in the registry uninstall entry, the installed assembly's, and the installer and update-package
 * versions the service client reports. Both public getters rerun the comparison, so each call
 * queries the server again. A full-installer verdict yields a MainApplicationInstallerWorker, an
 * update verdict yields a MainApplicationUpdateWorker, and a keep-local verdict yields null.
 * Failed reads fall back to an empty Version (0.0) instead of throwing.
 */
using System;
using Briteza.Common.Logging;
using Briteza.Phoenix.Updater.Models.Client;
using Briteza.Phoenix.Updater.Models.Workers;
using Briteza.Phoenix.Updater.Utilities;
using Briteza.Phoenix.Updater.Utilities.Extensions;

namespace Briteza.Phoenix.Updater.Models.Helpers
{
  internal class ApplicationUpdateSelector : IApplicationUpdateSelector
  {
    private const string ClassId = nameof(ApplicationUpdateSelector);
    private readonly ILog _log;
    private readonly IServiceClient _client;
    private readonly IVersionReaderHelper _versionReader;

    public ApplicationUpdateSelector(ILog log, IServiceClient client)
    {
      _log = log;
      _client = client;
      // The version reader is created here, not passed in, so the constructor gives no way to swap
      // out registry and file reads.
      _versionReader = new VersionReaderHelper(_log);
    }

    /// <summary>
    /// Returns null for the LocalInstalled verdict, so callers must check the result before using
    /// it.
    /// </summary>
    public IDownloadWorker GetDownloadWorker()
    {
      switch (GetRelevantApplicationVersion())
      {
        case RelevantApplicationVersion.ServerInstaller:
          return new MainApplicationInstallerWorker(_log, _client);
        case RelevantApplicationVersion.ServerUpdate:
          return new MainApplicationUpdateWorker(_log, _client);
        default:
          return null;
      }
    }

    /// <summary>
    /// Uses the same mapping as GetDownloadWorker, so both worker classes must implement
    /// IDownloadWorker and IUpdateWorker.
    /// </summary>
    public IUpdateWorker GetUpdateWorker()
    {
      switch (GetRelevantApplicationVersion())
      {
        case RelevantApplicationVersion.ServerInstaller:
          return new MainApplicationInstallerWorker(_log, _client);
        case RelevantApplicationVersion.ServerUpdate:
          return new MainApplicationUpdateWorker(_log, _client);
        default:
          return null;
      }
    }

    /// <summary>
    /// Order matters: a newer server installer wins outright, then a stale update package stops
    /// everything, then any assembly/package mismatch picks the package. For example, registry 2.1
    /// and installer 2.2 give ServerInstaller whatever the package is. Registry 2.2, installer 2.2
    /// and package 2.1 give LocalInstalled. Package 2.3 with assembly 2.2 gives ServerUpdate.
    /// </summary>
    private RelevantApplicationVersion GetRelevantApplicationVersion()
    {
      var registryVersion = GetInstalledRegistryVersion();
      var registryVersionSemanticVersion = registryVersion.ToSemanticVersion();
      var assemblyVersion = GetInstalledAssemblyVersion();
      var assemblyVersionSemanticVersion = assemblyVersion.ToSemanticVersion();
      var installerVersion = GetServerInstallerVersion();
      var installerVersionSemanticVersion = installerVersion.ToSemanticVersion();
      var serverVersion = GetServerUpdateVersion();

      _log.DebugCallerData(ClassId, $"Registry=[{registryVersion}]. Assembly=[{assemblyVersion}]. Installer=[{installerVersion}]. Update=[{serverVersion}].", nameof(GetRelevantApplicationVersion));

      // Only this check uses the semantic-version forms; the later checks compare System.Version
      // values directly.
      if (registryVersionSemanticVersion < installerVersionSemanticVersion)
      {
        _log.DebugCallerData(ClassId, "Installer version should be used.", nameof(GetRelevantApplicationVersion));
        return RelevantApplicationVersion.ServerInstaller;
      }

      // A failed server read gives 0.0, which is below any nonzero installer or registry version,
      // so an unreachable server ends up here.
      if (serverVersion < installerVersion || serverVersion < registryVersion)
      {
        _log.DebugCallerData(ClassId, "Update package is not up to date. Do nothing...", nameof(GetRelevantApplicationVersion));
        return RelevantApplicationVersion.LocalInstalled;
      }

      if (assemblyVersion != serverVersion)
      {
        _log.DebugCallerData(ClassId, "Update package version should be used.", nameof(GetRelevantApplicationVersion));
        return RelevantApplicationVersion.ServerUpdate;
      }

      _log.DebugCallerData(ClassId, "Application is up to date.", nameof(GetRelevantApplicationVersion));
      // When the assembly and package versions are equal, this still returns ServerUpdate, so the
      // update worker is handed back even when nothing differs.
      return RelevantApplicationVersion.ServerUpdate;
    }

    /// <summary>
    /// Both server getters return 0.0 for a null response or a blank version string, so server
    /// errors look like a very old version.
    /// </summary>
    private Version GetServerUpdateVersion()
    {
      var serverVersionResponse = _client.GetCurrentVersion();
      if (serverVersionResponse == null)
      {
        _log.WarnCallerData(ClassId, "Server version is invalid!", null, nameof(GetServerUpdateVersion));
        return new Version();
      }

      _log.DebugCallerData(ClassId, $"Server version=[{serverVersionResponse.ToJson()}]", nameof(GetServerUpdateVersion));

      if (serverVersionResponse.Version.IsWhitespace())
      {
        _log.WarnCallerData(ClassId, "Invalid version!", null, nameof(GetServerUpdateVersion));
        return new Version();
      }

      return serverVersionResponse.Version.ToVersion();
    }

    private Version GetServerInstallerVersion()
    {
      var serverVersionResponse = _client.GetCurrentInstaller();
      if (serverVersionResponse == null)
      {
        _log.WarnCallerData(ClassId, "Server version is invalid!", null, nameof(GetServerInstallerVersion));
        return new Version();
      }

      _log.DebugCallerData(ClassId, $"Server version=[{serverVersionResponse.ToJson()}]", nameof(GetServerInstallerVersion));

      if (serverVersionResponse.Version.IsWhitespace())
      {
        _log.WarnCallerData(ClassId, "Invalid version!", null, nameof(GetServerInstallerVersion));
        return new Version();
      }

      return serverVersionResponse.Version.ToVersion();
    }

    private Version GetInstalledAssemblyVersion()
    {
      return _versionReader.ReadVersionFromAssembly(Paths.ApplicationPath);
    }

    private Version GetInstalledRegistryVersion()
    {
      return _versionReader.ReadVersionFromRegistry(ProductType.InstalledName);
    }
  }
}
