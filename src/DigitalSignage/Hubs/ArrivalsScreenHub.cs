/*
 * Serves a SignalR hub for arrivals screens. A client that calls Subscribe gets, on its own
 * connection only, the terminal settings and then the screen model, both taken from the instances
 * passed to the constructor. Connect and disconnect events are only logged.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Brarovo.Front.Api.DigitalSignage.Hubs.Interfaces;
using Brarovo.Front.Api.DigitalSignage.Models;

namespace Brarovo.Front.Api.DigitalSignage.Hubs
{
	public class ArrivalsScreenHub : Hub<IArrivalsScreenHubClient>
	{
		private readonly ArrivalsScreen customerScreen;
		private readonly TerminalSettings terminalSettings;

		public ArrivalsScreenHub(
			ArrivalsScreen customerScreen,
			TerminalSettings terminalSettings)
		{
			this.customerScreen = customerScreen ?? throw new ArgumentNullException(nameof(customerScreen));
			this.terminalSettings = terminalSettings ?? throw new ArgumentNullException(nameof(terminalSettings));
		}


		public async Task Subscribe()
		{
			PluginContext.Log.Info("Subscribe called");


			// Awaited before the screen update is sent, so the caller receives the settings first.
			await Clients.Caller.ArrivalsTerminalSettingsUpdated(terminalSettings);


			await Clients.Caller.ArrivalsScreenUpdated(customerScreen);
		}

		public override async Task OnConnectedAsync()
		{
			PluginContext.Log.Info("OnConnectedAsync called");
		}

		public override async Task OnDisconnectedAsync(Exception ex)
		{
			PluginContext.Log.Info($"OnDisconnectedAsync called. Exception: {ex}");
		}
	}
}
