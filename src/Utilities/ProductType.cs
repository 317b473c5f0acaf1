namespace Briteza.Phoenix.Updater.Utilities
{
    internal static class ProductType
    {
        /// <summary>
        /// The DisplayName of the application's uninstall entry.
        /// </summary>
        public const string InstalledName = Constants.TobiiPeltemexCompany + " Computer Control";
    }
}
