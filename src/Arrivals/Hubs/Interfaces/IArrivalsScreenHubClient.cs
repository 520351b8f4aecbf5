/*
 * Lists the calls the server can make on an arrivals screen client. Through the strongly typed
 * hub, each method becomes a message of the same name carrying its arguments, and no return value
 * comes back from the client.
 */
using System.Threading.Tasks;
using Brarovo.Front.Api.Arrivals.Models;

namespace Brarovo.Front.Api.Arrivals.Hubs.Interfaces
{
    public interface IArrivalsScreenHubClient
    {
        Task ArrivalsScreenUpdated(ScreenUpdateNotification notification);
        Task ArrivalsTerminalSettingsUpdated(object terminalSettings, bool force = false);
        Task ShowQr(string type, object parameters);
        Task HideQr(string type, object parameters);
        Task ShowUserPoints(object parameters);
        Task HideUserPoints(object parameters);
        Task ShowOrderBoardLicenseNotification(string message);
        Task HideOrderBoardLicenseNotification();
        Task GetScreenshot(string screenshotId, string displayCode);
        Task PlaySound(
            string audioId,
            string displayCode,
            string url,
            string orderId,
            string kitchenOrderId);
    }
}
