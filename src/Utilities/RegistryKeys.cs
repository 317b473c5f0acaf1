using Microsoft.Win32;
using Briteza.Phoenix.Updater.Utilities.Extensions;

namespace Briteza.Phoenix.Updater.Utilities
{
    /// <summary>
    /// Values under HKLM\SOFTWARE\Tobii Peltemex\Computer Control: the server URL and the install
    /// path are set by a user or the installer; the update flags are written by the service.
    /// </summary>
    internal static class RegistryKeys
    {
        private const string KeyPath = @"SOFTWARE\" + Constants.TobiiPeltemexCompany + @"\Computer Control";

        public static string ServerUrl => Read(nameof(ServerUrl));

        public static string InstallPath => Read(nameof(InstallPath));

        public static bool IsUpdateAvailable
        {
            get => Read(nameof(IsUpdateAvailable)) == bool.TrueString;
            set => Write(nameof(IsUpdateAvailable), value);
        }

        public static bool IsUpdateInProgress
        {
            get => Read(nameof(IsUpdateInProgress)) == bool.TrueString;
            set => Write(nameof(IsUpdateInProgress), value);
        }

        private static string Read(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(KeyPath))
            {
                return key?.ReadRegistryKey(name);
            }
        }

        private static void Write(string name, bool value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                key.SetValue(name, value.ToString());
            }
        }
    }
}
