using System;

namespace Briteza.Phoenix.Updater.Utilities.Extensions
{
    internal static class VersionExtensions
    {
        private static readonly Version LocalBuildVersion = new Version(1, 0, 0, 0);

        /// <summary>
        /// Major.Minor.Build, with the revision dropped and a missing build read as 0.
        /// </summary>
        public static Version ToSemanticVersion(this Version version) => new Version(version.Major, version.Minor, Math.Max(version.Build, 0));

        /// <summary>
        /// An unstamped build carries 1.0.0.0 (1.0.0 from an installer).
        /// </summary>
        public static bool IsLocalBuildVersion(this Version version) => version == LocalBuildVersion || version == LocalBuildVersion.ToSemanticVersion();
    }
}
