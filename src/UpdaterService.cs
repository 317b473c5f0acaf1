/*
 * Windows service shell around the update engine. The constructor builds one console log and an
 * Updater that shares it. OnStart queues an update check, and OnCustomCommand maps signal numbers
 * onto the engine's work or onto stopping the service.
 */
using System.ServiceProcess;
using System.Threading.Tasks;
using Briteza.Common.Logging;
using Briteza.Phoenix.Updater.Engine;
using Briteza.Phoenix.Updater.Models;
using Briteza.Phoenix.Updater.Utilities;

namespace Briteza.Phoenix.Updater
{
    /// <summary>
    /// Checks for updates once on start; the signals apply a downloaded update, replace the
    /// launcher or stop the service.
    /// </summary>
    internal class UpdaterService : ServiceBase
    {
        private const string ClassId = nameof(UpdaterService);

        private readonly ILog _log;
        private readonly IUpdater _updater;

        public UpdaterService()
        {
            ServiceName = Constants.ServiceName;
            _log = new ConsoleLog(Constants.LoggerName);
            // The engine gets this same log, so its entries go out under the service's logger
            // name.
            _updater = new Engine.Updater(_log);
        }

        protected override void OnStart(string[] args)
        {
            _log.InfoCallerData(ClassId, "Service started.");
            // The check runs on a pool thread and is not awaited, so OnStart returns to the
            // service control manager at once.
            Task.Run(_updater.CheckForUpdate);
        }

        protected override void OnCustomCommand(int command)
        {
            _log.DebugCallerData(ClassId, $"Command=[{command}]");
            // A number matching none of the three signals falls through and leaves only the debug
            // line above.
            switch (command)
            {
                case ServiceSignals.StartUpdate:
                    // These tasks are not awaited either, so the command callback returns before
                    // the work ends.
                    Task.Run(_updater.UpdateApplication);
                    break;
                case ServiceSignals.LauncherShutdown:
                    Task.Run(_updater.UpdateLauncher);
                    break;
                case ServiceSignals.StopService:
                    // ServiceBase.Stop ends the service and then calls OnStop below.
                    Stop();
                    break;
            }
        }

        protected override void OnStop()
        {
            _log.InfoCallerData(ClassId, "Service stopped.");
        }
    }
}
