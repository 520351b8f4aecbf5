/*
 * Takes each display's settings report, stores it, and returns the snapshot of visible orders the
 * display has already seen. When the stored settings actually change, the change is logged, the
 * order cache is refreshed and a voice-settings notification is scheduled. Every report then
 * updates the visible-order snapshot and is written to the client snapshot log; with debug logging
 * on, it is also summarised in the plugin log.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.Arrivals.Services;
using Brarovo.Front.Api.Arrivals.Services.OrderSelection;
using Brarovo.Front.Api.Arrivals.Settings;

namespace Brarovo.Front.Api.Arrivals.Infrastructure.Http
{
    public class ScreenSettingsController : ControllerBase
    {
        private readonly ScreenSettingsStore screenSettingsStore;
        private readonly OrderAppearanceStore orderAppearanceStore;
        private readonly OrderCacheService orderCache;
        private readonly AppSettings appSettings;
        private readonly ExternalOperationService externalOperationService;
        private readonly ClientSnapshotLog clientSnapshotLog;

        public ScreenSettingsController(ScreenSettingsStore screenSettingsStore, OrderAppearanceStore orderAppearanceStore, OrderCacheService orderCache, AppSettings appSettings, ExternalOperationService externalOperationService, ClientSnapshotLog clientSnapshotLog)
        {
            this.clientSnapshotLog = clientSnapshotLog ?? throw new ArgumentNullException(nameof(clientSnapshotLog));
            this.screenSettingsStore = screenSettingsStore ?? throw new ArgumentNullException(nameof(screenSettingsStore));
            this.orderAppearanceStore = orderAppearanceStore ?? throw new ArgumentNullException(nameof(orderAppearanceStore));
            this.orderCache = orderCache ?? throw new ArgumentNullException(nameof(orderCache));
            this.appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            this.externalOperationService = externalOperationService ?? throw new ArgumentNullException(nameof(externalOperationService));
        }

        [HttpPost]
        public IActionResult UpdateScreenSettings([FromBody] Models.ScreenSettingsRequest request)
        {
            try
            {
                // Used only for the debug preview, where a null key list shows as empty.
                var visibleKeys = request.VisibleOrderKeys ?? Enumerable.Empty<string>();
                // Read before Update so the log line can compare the old values with the new ones.
                var previousSettings = screenSettingsStore.Get(request.DisplayId);
                var settingsChanged = screenSettingsStore.Update(request);
                // An unchanged report skips the cache refresh and the notification, so repeated
                // identical posts do not refresh the cache.
                if (settingsChanged)
                {
                    PluginContext.Log.Info(ScreenSettingsLogText.SettingsChanged(previousSettings, request) + "; refreshing order cache.");
                    orderCache.Refresh();
                    externalOperationService.ScheduleDigitalVoiceSettingsChangedNotification();
                }

                // Runs on every call, whether or not settings changed. The raw key list is passed,
                // null included, and the store reports how many keys it received and how many it
                // kept after sanitising.
                var snapshot = orderAppearanceStore.UpdateVisibleOrders(
                    request.DisplayId,
                    request.VisibleOrderKeys,
                    out var visibleKeysRawCount,
                    out var sanitizedVisibleKeysCount);

                clientSnapshotLog.Write(
                    request.DisplayId,
                    request.VisibleOrderKeys,
                    visibleKeysRawCount,
                    sanitizedVisibleKeysCount,
                    settingsChanged);

                if (appSettings.LogDebug)
                {
                    // Only the first eight keys of each list are shown, which keeps the line
                    // short.
                    PluginContext.Log.Info(
                        $"[screen-settings] Debug display='{request.DisplayId}', visibleKeysPreview=[{string.Join(", ", visibleKeys.Take(8))}], " +
                        $"firstSeenCount={snapshot.Count}, firstSeenPreview=[{string.Join(", ", snapshot.Keys.Take(8))}]");
                }

                return Ok(new { success = true, firstSeen = snapshot });
            }
            catch (Exception e)
            {
                // Any exception, including one caused by a missing request body, gives a 500 with
                // the exception message.
                PluginContext.Log.Error($"UpdateScreenSettings error: {e}");
                return StatusCode(500, e.Message);
            }
        }

    }
}
