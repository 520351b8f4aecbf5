/*
 * Serves arrivals screens over SignalR, and every message here goes only to the calling client.
 * Subscribe reloads settings and then sends, in order, the terminal settings without force, the
 * license notification, and a screen update carrying the current rotation once the orders are
 * sorted by number. A new connection gets only the rotation update. RequestForceUpdate resends
 * settings with force when the update applies, and a disconnect is only logged.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Brarovo.Front.Api.Arrivals.Hubs.Interfaces;
using Brarovo.Front.Api.Arrivals.Models;
using Brarovo.Front.Api.Arrivals.Services;

namespace Brarovo.Front.Api.Arrivals.Hubs
{
    public class ArrivalsScreenHub : Hub<IArrivalsScreenHubClient>
    {
        private readonly ArrivalsScreen customerScreen;
        private readonly TerminalSettings terminalSettings;
        private readonly SettingsService settingsService;

        public ArrivalsScreenHub(ArrivalsScreen customerScreen, TerminalSettings terminalSettings, SettingsService settingsService)
        {
            this.customerScreen = customerScreen ?? throw new ArgumentNullException(nameof(customerScreen));
            this.terminalSettings = terminalSettings ?? throw new ArgumentNullException(nameof(terminalSettings));
            this.settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        }

        public async Task Subscribe()
        {
            PluginContext.Log.Info("Subscribe called");

            // The reload runs before anything is sent, so the settings and license notification
            // below go out after it.
            settingsService.ReloadSettingsForSubscribe();

            await Clients.Caller.ArrivalsTerminalSettingsUpdated(terminalSettings,force:false);
            settingsService.SendOrderBoardLicenseNotificationToCaller(Clients.Caller);
            // Sorting happens before the screen update is sent, but the notification itself
            // carries only the rotation, not the orders.
            customerScreen.SortOrdersByNumber();
            await Clients.Caller.ArrivalsScreenUpdated(new ScreenUpdateNotification()
            {
                ScreenRotation = customerScreen.ScreenRotation
            });
        }

        /// <summary>
        /// Settings are pushed with force only when the update reports Applied; any other result
        /// sends the caller nothing.
        /// </summary>
        public async Task RequestForceUpdate()
        {
            var result = settingsService.UpdateSettingsByRequest(true);
            PluginContext.Log.Info($"RequestForceUpdate from client: {result}");
            if (result == SettingsService.SettingsUpdateResult.Applied)
            {
                await Clients.Caller.ArrivalsTerminalSettingsUpdated(terminalSettings,force:true);
            }
        }

        /// <summary>
        /// SignalR runs this for each new connection before any hub method such as Subscribe, so a
        /// screen gets its rotation even if it never subscribes.
        /// </summary>
        public override async Task OnConnectedAsync()
        {
            PluginContext.Log.Info("OnConnectedAsync called");

            await Clients.Caller.ArrivalsScreenUpdated(new ScreenUpdateNotification()
            {
                ScreenRotation = customerScreen.ScreenRotation
            });
        }

        public override async Task OnDisconnectedAsync(Exception ex)
        {
            PluginContext.Log.Info($"OnDisconnectedAsync called. Exception: {ex}");
        }
    }
}
