using System;
using Brarovo.Front.Api.Arrivals.Services.Interfaces;

namespace Brarovo.Front.Api.Arrivals.Services
{
    /// <summary>
    /// Fetches restaurant settings from iiko Back via IOperations.GetHostRestaurant and
    /// caches the result locally. The cache can be refreshed on demand when settings
    /// may have changed (e.g. when app opens).
    /// </summary>
    public class RestaurantSettingsProvider : IRestaurantSettingsProvider
    {
        private readonly object _sync = new object();
        private bool? _packedStatusOnCookingEnabled;

        /// <summary>
        /// The first read fetches the setting. Later reads return the cached value until Refresh is
        /// called. If the first fetch fails, the value becomes false and the getter does not retry.
        /// </summary>
        public bool PackedStatusOnCookingEnabled
        {
            get
            {
                // The fetch runs inside the lock, so concurrent readers wait for it instead of
                // fetching twice.
                lock (_sync)
                {
                    if (_packedStatusOnCookingEnabled == null)
                    {
                        RefreshInternal();
                    }
                    return _packedStatusOnCookingEnabled ?? false;
                }
            }
        }

        public void Refresh()
        {
            lock (_sync)
            {
                RefreshInternal();
            }
        }

        private void RefreshInternal()
        {
            try
            {
                var restaurant = PluginContext.Operations.GetHostRestaurant();
                var enabled = restaurant.PackedStatusOnCookingEnabled;

                // Logs only when the value changes, including the first read from null.
                if (_packedStatusOnCookingEnabled != enabled)
                {
                    PluginContext.Log.Info($"[RestaurantSettings] PackedStatusOnCookingEnabled={enabled}");
                }

                _packedStatusOnCookingEnabled = enabled;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("[RestaurantSettings] Unable to read restaurant settings: " + ex.Message);
                // Keep previous value (if any) on failure.
                _packedStatusOnCookingEnabled = _packedStatusOnCookingEnabled ?? false;
            }
        }
    }
}
