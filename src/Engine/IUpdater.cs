/*
 * Entry points to check for updates and to update the application or the launcher.
 */
namespace Briteza.Phoenix.Updater.Engine
{
  internal interface IUpdater
  {
    void CheckForUpdate();

    void UpdateApplication();

    void UpdateLauncher();
  }
}
