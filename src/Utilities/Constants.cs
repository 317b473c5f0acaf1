/*
 * Shared string constants: the company name, the logger and Windows service identity, the service
 * display text, and the file names of the standard and early-access feature configuration files.
 */
namespace Briteza.Phoenix.Updater.Utilities
{
  public static class Constants
  {
    public const string TobiiPeltemexCompany = "Tobii Peltemex";
    public const string LoggerName = "Briteza.ComputerControl.Updater";
    /// <summary>
    /// Holds the same string as LoggerName.
    /// </summary>
    public const string ServiceName = "Briteza.ComputerControl.Updater";
    public const string DisplayName = "Tobii Peltemex Computer Control Updater Service";
    public const string Description = "Tobii Peltemex Computer Control Updater Service";
    public const string FeaturesConfigFileName = "features.config";
    public const string FeaturesConfigEarlyAccessFileName = "features_earlyaccess.config";
  }
}
