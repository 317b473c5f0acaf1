/*
 * Carries a single version string as a plain data holder.
 */
namespace Briteza.Phoenix.Updater.Models
{
    internal class VersionData
    {
        public string Version { get; set; }
    }
}
