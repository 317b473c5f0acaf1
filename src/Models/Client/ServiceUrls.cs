/*
 * Holds the relative REST routes that ServiceClient requests against the configured server base
 * URL. Each public field joins an API base with a resource name; for example, CurrentUpdater
 * becomes "api/phoenix/Updater" and NeuralClassifiersYolo becomes
 * "api/neural_classifiers/yolov3-tiny".
 */
namespace Briteza.Phoenix.Updater.Models.Client
{
    public static class ServiceUrls
    {
        #region Api base routes

        private const string PhoenixApiBase = "api/phoenix";
        private const string NeuralClassifiersApiBase = "api/neural_classifiers";

        #endregion

        #region Phoenix GET methods

        public static readonly string CurrentPhoenixInstaller = $"{PhoenixApiBase}/ComputerControlMsi";
        public static readonly string CurrentPhoenixRelease = $"{PhoenixApiBase}/Phoenix";
        public static readonly string CurrentFeatureFlags = $"{PhoenixApiBase}/FeatureFlags";
        public static readonly string CurrentFeatureFlagsEarlyAccess = $"{PhoenixApiBase}/FeatureFlagsEarlyAccess";
        public static readonly string CurrentUpdater = $"{PhoenixApiBase}/Updater";

        #endregion

        #region Neural classifiers

        public static readonly string NeuralClassifiersYolo = $"{NeuralClassifiersApiBase}/yolov3-tiny";

        #endregion
    }
}
