/*
 * Receives a display's screen settings and the keys of the orders it currently shows, in one POST.
 * The settings store reports whether the filter changed, and only then is the order cache
 * refreshed and a voice-settings notification scheduled. The appearance store then takes the
 * visible keys for that display and returns appeared and gone counts plus a first-seen map, which
 * is sent back alongside success. Any exception, including one from a null body, is logged and
 * answered with 500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.Arrivals.Log;
using Brarovo.Front.Api.Arrivals.Models;
using Brarovo.Front.Api.Arrivals.Services;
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

        public ScreenSettingsController(
            ScreenSettingsStore screenSettingsStore,
            OrderAppearanceStore orderAppearanceStore,
            OrderCacheService orderCache,
            AppSettings appSettings,
            ExternalOperationService externalOperationService)
        {
            this.screenSettingsStore = screenSettingsStore ?? throw new ArgumentNullException(nameof(screenSettingsStore));
            this.orderAppearanceStore = orderAppearanceStore ?? throw new ArgumentNullException(nameof(orderAppearanceStore));
            this.orderCache = orderCache ?? throw new ArgumentNullException(nameof(orderCache));
            this.appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            this.externalOperationService = externalOperationService ?? throw new ArgumentNullException(nameof(externalOperationService));
        }

        [HttpPost]
        public IActionResult UpdateScreenSettings([FromBody] ScreenSettingsRequest request)
        {
            try
            {
                // Used only for the debug preview; the appearance store receives the raw, possibly
                // null, list.
                var visibleKeys = request.VisibleOrderKeys ?? Enumerable.Empty<string>();
                // Settings are stored, and the cache refreshed when needed, before the visible
                // orders are processed.
                var filterChanged = screenSettingsStore.Update(request);
                if (filterChanged)
                {
                    PluginContext.Log.Info(
                        $"[screen-settings] Filter changed display='{request.DisplayId}', externalKeys={request.ExternalDataKeys?.Count ?? 0}, " +
                        $"controlAreas={request.ControlAreas?.Count ?? 0}, orderTypeFilter=[{string.Join(",", request.OrderTypeFilter ?? new List<string>())}], " +
                        $"terminalGroups={request.TerminalGroups?.Count ?? 0}; refreshing order cache.");
                    // Both calls are skipped when Update returns false.
                    orderCache.Refresh();
                    externalOperationService.ScheduleDigitalVoiceSettingsChangedNotification();
                }

                // appearedCount and goneFromCurrentCount are used here only for logging.
                var firstSeenOnCurrent = orderAppearanceStore.UpdateVisibleOrders(request.DisplayId, request.VisibleOrderKeys,
                    out var appearedCount, out var goneFromCurrentCount);
                PluginContext.Log.Info(
                    $"[screen-settings] Client snapshot display='{request.DisplayId}': visible={request.VisibleOrderKeys?.Count ?? 0}, " +
                    $"appeared={appearedCount}, gone={goneFromCurrentCount}, filterChanged={filterChanged}");

                // Each preview lists at most eight keys, which keeps the debug line short for
                // displays with many orders.
                if (appSettings.LogDebug)
                {
                    PluginContext.Log.Info(
                        $"[screen-settings] Debug display='{request.DisplayId}', visibleKeysPreview=[{string.Join(", ", visibleKeys.Take(8))}], " +
                        $"firstSeenCount={firstSeenOnCurrent.Count}, firstSeenPreview=[{string.Join(", ", firstSeenOnCurrent.Keys.Take(8))}]");
                }

                return Ok(new { success = true, firstSeenOnCurrent });
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"UpdateScreenSettings error: {ex}");
                return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
            }
        }
    }
}
