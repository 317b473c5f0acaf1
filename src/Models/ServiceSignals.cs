/*
 * Named integer codes for the start-update, launcher-shutdown and stop-service signals.
 */
namespace Briteza.Phoenix.Updater.Models
{
  static class ServiceSignals
  {
    public const int StartUpdate = 201;
    public const int LauncherShutdown = 202;
    public const int StopService = 255;
  }
}
