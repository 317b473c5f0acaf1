/*
 * Reads a Version from an assembly, an installer package, a registry entry found by name, or a
 * version file.
 */
using System;

namespace Briteza.Phoenix.Updater.Models.Helpers
{
  public interface IVersionReaderHelper
  {
    Version ReadVersionFromAssembly(string path);

    Version ReadVersionFromInstaller(string path);

    Version ReadVersionFromRegistry(string name);

    Version ReadVersionFromVersionFile(string path);
  }
}
