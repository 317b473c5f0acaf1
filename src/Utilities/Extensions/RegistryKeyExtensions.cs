/*
 * Reads a registry value as text, giving null when the value is absent.
 */
using Microsoft.Win32;

namespace Briteza.Phoenix.Updater.Utilities.Extensions
{
    internal static class RegistryKeyExtensions
    {
        public static string ReadRegistryKey(this RegistryKey key, string name) => key.GetValue(name)?.ToString();
    }
}
