/*
 * Possible outcomes of the version comparison, each picking an update source.
 */
namespace Briteza.Phoenix.Updater.Models
{
  enum RelevantApplicationVersion
  {
    LocalInstalled,
    ServerInstaller,
    ServerUpdate
  }
}
