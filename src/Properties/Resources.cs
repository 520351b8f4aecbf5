/*
 * Reads the plug-in's texts from the embedded Resources resource set. The ResourceManager is
 * created on first use, and each property looks up the string named like itself in Culture; a null
 * Culture means the current UI culture.
 */
using System.Globalization;
using System.Resources;

namespace Brarovo.Front.Api.Arrivals.Properties
{
    /// <summary>
    /// The plug-in's texts from Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager resourceManager;

        internal static ResourceManager ResourceManager =>
            resourceManager ??= new ResourceManager("Brarovo.Front.Api.Arrivals.Properties.Resources", typeof(Resources).Assembly);

        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// GetString gives null when the resource set has no entry of this name.
        /// </summary>
        internal static string PluginErrorMessage => ResourceManager.GetString(nameof(PluginErrorMessage), Culture);

        internal static string PluginErrorTitle => ResourceManager.GetString(nameof(PluginErrorTitle), Culture);

        internal static string AppConfigComment => ResourceManager.GetString(nameof(AppConfigComment), Culture);

        internal static string OrderBoardLicenseMissingNotification => ResourceManager.GetString(nameof(OrderBoardLicenseMissingNotification), Culture);
    }
}
