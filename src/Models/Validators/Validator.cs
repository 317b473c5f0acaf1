/*
 * Reports whether every path and the server URL the updater relies on resolved to non-blank
 * values. IsValid re-reads all six values on each access and stops at the first blank one.
 */
using Briteza.Phoenix.Updater.Utilities;
using Briteza.Phoenix.Updater.Utilities.Extensions;

namespace Briteza.Phoenix.Updater.Models.Validators
{
    public class Validator : IValidator
    {
        public bool IsValid => Paths.ApplicationPath.IsNotWhitespace() &&
                               Paths.LauncherPath.IsNotWhitespace() &&
                               Paths.UpdaterPath.IsNotWhitespace() &&
                               Paths.DownloadFolderPath.IsNotWhitespace() &&
                               Paths.ApplicationFolderPath.IsNotWhitespace() &&
                               RegistryKeys.ServerUrl.IsNotWhitespace();
    }
}
