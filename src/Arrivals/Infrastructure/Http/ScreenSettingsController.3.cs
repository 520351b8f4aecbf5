/*
 * HTTP endpoint a screen posts its settings and visible order keys to. ScreenSettingsStore saves
 * the request. OrderAppearanceStore then gets the same screen id and keys and returns a map from
 * order key to first-seen time, which is sent back with success true. Requests and responses are
 * logged with counts and a preview of at most eight keys. Any failure becomes a 500 response
 * carrying the exception message.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.Arrivals.Models;
using Brarovo.Front.Api.Arrivals.Services;

namespace Brarovo.Front.Api.Arrivals.Infrastructure.Http
{
    public class ScreenSettingsController : ControllerBase
    {
        private readonly ScreenSettingsStore screenSettingsStore;
        private readonly OrderAppearanceStore orderAppearanceStore;

        public ScreenSettingsController(ScreenSettingsStore screenSettingsStore, OrderAppearanceStore orderAppearanceStore)
        {
            this.screenSettingsStore = screenSettingsStore ?? throw new ArgumentNullException(nameof(screenSettingsStore));
            this.orderAppearanceStore = orderAppearanceStore ?? throw new ArgumentNullException(nameof(orderAppearanceStore));
        }

        [HttpPost]
        public IActionResult UpdateScreenSettings([FromBody] ScreenSettingsRequest request)
        {
            try
            {
                // A missing key list becomes an empty sequence, so the preview below is an empty
                // string.
                var visibleOrderKeys = request.VisibleOrderKeys ?? Enumerable.Empty<string>();

                var visibleOrderKeysPreview = string.Join(", ", visibleOrderKeys.Take(8));

                // Each count uses ?. with ?? 0, so a missing list is logged as 0.
                PluginContext.Log.Info(
                    $"[screen-settings] Request screen='{request.ScreenId}', externalKeys={request.ExternalDataKeys?.Count ?? 0}, filters={request.OrderStatuses?.Count ?? 0}, visibleKeysCount={request.VisibleOrderKeys?.Count ?? 0}, visibleKeysPreview=[{visibleOrderKeysPreview}]");

                screenSettingsStore.Update(request);
                // This call gets the request's own VisibleOrderKeys, which may be null, and not
                // the defaulted sequence above.
                var firstSeenAtByOrderKey = orderAppearanceStore.UpdateVisibleOrders(
                    request.ScreenId,
                    request.VisibleOrderKeys);

                // Only the first eight keys of the returned map are logged. For example, a map of
                // 20 keys logs firstSeenCount=20 and eight keys in the preview.
                var firstSeenPreview = string.Join(", ", firstSeenAtByOrderKey.Keys.Take(8));

                PluginContext.Log.Info(
                    $"[screen-settings] Response screen='{request.ScreenId}', firstSeenCount={firstSeenAtByOrderKey.Count}, firstSeenPreview=[{firstSeenPreview}]");

                return Ok(new
                {
                    success = true,
                    firstSeenAtByOrderKey = firstSeenAtByOrderKey
                });
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"UpdateScreenSettings error: {e}");
                return StatusCode(500, e.Message);
            }
        }
    }
}
