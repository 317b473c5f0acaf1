using System.Configuration;

namespace Briteza.Phoenix.Updater.Utilities
{
    internal static class AppSettings
    {
        /// <summary>
        /// True skips updating an installation that carries a local build's version; a missing
        /// value reads as false.
        /// </summary>
        public static bool IgnoreLocalBuild => bool.TryParse(ConfigurationManager.AppSettings[nameof(IgnoreLocalBuild)], out var value) && value;
    }
}
