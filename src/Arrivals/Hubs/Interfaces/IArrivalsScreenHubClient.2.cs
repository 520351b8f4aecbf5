/*
 * Calls the server can make on a connected arrivals screen. The hub shown here only uses
 * ArrivalsScreenUpdated and ArrivalsTerminalSettingsUpdated.
 */
using System.Threading.Tasks;
using Brarovo.Front.Api.Arrivals.Services;
using Brarovo.Front.Api.Arrivals.Models;

namespace Brarovo.Front.Api.Arrivals.Hubs.Interfaces
{
    public interface IArrivalsScreenHubClient
    {
        Task ArrivalsScreenUpdated(ArrivalsScreen customerScreen);
        /// <summary>
        /// The settings are typed as object, so any shape is serialized as is. The hub passes force
        /// true only after a successful forced update.
        /// </summary>
        Task ArrivalsTerminalSettingsUpdated(object terminalSettings, bool force = false);

        Task ShowQr(string type, object parameters);
        Task HideQr(string type, object parameters);

        Task ShowUserPoints(object parameters);
        Task HideUserPoints(object parameters);
        
        Task GetScreenshot(string screenshotId);
    }
}
