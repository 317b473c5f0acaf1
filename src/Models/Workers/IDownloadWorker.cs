/*
 * Download-side steps: check availability, fetch and prepare files, clean up.
 */
namespace Briteza.Phoenix.Updater.Models.Workers
{
  internal interface IDownloadWorker
  {
    bool CheckIfUpdateIsAvailable();

    bool DownloadAndPrepareFiles();

    bool Cleanup();
  }
}
