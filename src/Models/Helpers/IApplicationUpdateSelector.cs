/*
 * Supplies the download or update worker chosen by the current version comparison.
 */
using Briteza.Phoenix.Updater.Models.Workers;

namespace Briteza.Phoenix.Updater.Models.Helpers
{
  internal interface IApplicationUpdateSelector
  {
    IDownloadWorker GetDownloadWorker();

    IUpdateWorker GetUpdateWorker();
  }
}
