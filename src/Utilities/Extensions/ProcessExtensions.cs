using System.Diagnostics;
using System.IO;

namespace Briteza.Phoenix.Updater.Utilities.Extensions
{
    internal static class ProcessExtensions
    {
        public static bool IsProcessRunning(string name) => Process.GetProcessesByName(name).Length > 0;

        /// <summary>
        /// Ends the processes named after the file, without its extension, and waits for them.
        /// </summary>
        public static void ShutdownProcess(this string path)
        {
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path)))
            {
                using (process)
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
        }
    }
}
