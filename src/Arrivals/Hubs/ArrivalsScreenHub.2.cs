/*
 * SignalR hub that arrivals screens call to subscribe and to ask for a settings refresh. The
 * ArrivalsScreen, TerminalSettings and SettingsService instances come in through the constructor,
 * so the hub sends whatever state those shared objects hold at the time and keeps none of its own.
 * Replies go only to Clients.Caller, and the connection events are only logged.
 */
using System;
using System.Threading.Tasks;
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

        public ArrivalsScreenHub(
            ArrivalsScreen customerScreen,
            TerminalSettings terminalSettings,
            SettingsService settingsService)
        {
            this.customerScreen = customerScreen ?? throw new ArgumentNullException(nameof(customerScreen));
            this.terminalSettings = terminalSettings ?? throw new ArgumentNullException(nameof(terminalSettings));
            this.settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        }

        public async Task Subscribe()
        {
            PluginContext.Log.Info("Subscribe called");
            
            // The reload runs first, so the settings sent on the next line already include it.
            settingsService.ReloadSettingsForSubscribe();
            
            await Clients.Caller.ArrivalsTerminalSettingsUpdated(terminalSettings);
            // Sorting runs before the screen is sent, so a new subscriber gets its settings first
            // and then the orders sorted by number.
            customerScreen.SortOrdersByNumber();
            await Clients.Caller.ArrivalsScreenUpdated(customerScreen);
        }

        public async Task RequestForceUpdate()
        {
            PluginContext.Log.Info("RequestForceUpdate called from client");
            var result = settingsService.UpdateSettingsByRequest(includeFiles: true);
            PluginContext.Log.Info($"RequestForceUpdate result: {result}");

            // Any result other than Success is only logged, and the caller gets no reply.
            if (result == SettingsService.SettingsUpdateResult.Success)
                await Clients.Caller.ArrivalsTerminalSettingsUpdated(terminalSettings, force: true);
        }

        public override async Task OnConnectedAsync()
        {
            PluginContext.Log.Info("OnConnectedAsync called");
        }

        public override async Task OnDisconnectedAsync(Exception ex)
        {
            // SignalR passes null here when the connection closed without an error, so the log
            // then shows an empty exception.
            PluginContext.Log.Info($"OnDisconnectedAsync called. Exception: {ex}");
        }
    }
}
