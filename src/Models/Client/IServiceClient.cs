/*
 * Contract for the update server: change its URL and report whether that worked, fetch version
 * metadata for each published artifact, and download a file from a link to a local path.
 */
namespace Briteza.Phoenix.Updater.Models.Client
{
  internal interface IServiceClient
  {
    bool UpdateUrl(string serverUrl);

    ServerVersionResponse GetCurrentInstaller();

    ServerVersionResponse GetCurrentVersion();

    ServerVersionResponse GetCurrentFeatureFlags();

    ServerVersionResponse GetCurrentFeatureFlagsEarlyAccess();

    ServerVersionResponse GetCurrentUpdater();

    ServerVersionResponse GetNeuralClassifiers();

    void DownloadFile(string link, string destination);
  }
}
