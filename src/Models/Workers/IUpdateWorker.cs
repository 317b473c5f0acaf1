/*
 * Install-side steps: detect a pending download, apply it, clean up.
 */
namespace Briteza.Phoenix.Updater.Models.Workers
{
  internal interface IUpdateWorker
  {
    bool CheckIfUpdateIsDownloadedAndPending();

    bool Update();

    bool Cleanup();
  }
}
