/*
 * Lists the messages the server can push to an arrivals screen client; SignalR's typed hub turns
 * each call into an invocation of the client handler with the same method name and arguments.
 */
using System.Threading.Tasks;
using Brarovo.Front.Api.DigitalSignage.Models;
using Brarovo.Front.Api.DigitalSignage.Services.Contracts;
using Brarovo.Front.Api.DigitalSignage.Services.Contracts.Response;

namespace Brarovo.Front.Api.DigitalSignage.Hubs.Interfaces
{
    public interface IArrivalsScreenHubClient
    {
        Task ArrivalsScreenUpdated(ArrivalsScreen customerScreen);

        Task ArrivalsTerminalSettingsUpdated(object terminalSettings, bool force = false);

        Task ShowQr(string type, object parameters);

        Task HideQr(string type, object parameters);

        Task ShowUserPoints(object parameters);
        Task HideUserPoints(object parameters);
    }
}
