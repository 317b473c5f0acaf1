/*
 * Process entry point: hands one UpdaterService to the service control manager and blocks there
 * until the service stops.
 */
using System.ServiceProcess;

namespace Briteza.Phoenix.Updater
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase.Run(new UpdaterService());
        }
    }
}
