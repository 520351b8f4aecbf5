/*
 * Holds one host-restaurant flag read from PluginContext.Operations; the getter and Refresh share
 * one lock, so a load and a read never overlap.
 */
namespace Brarovo.Front.Api.Arrivals.Services
{
    using System;
    using Brarovo.Front.Api.Arrivals.Services.Interfaces;

    /// <summary>
    /// Reads restaurant-wide configuration of the host restaurant. The value is loaded
    /// lazily and cached until <see cref="Refresh"/> is called.
    /// </summary>
    public class RestaurantSettingsProvider : IRestaurantSettingsProvider
    {
        private readonly object _sync = new object();

        private bool? _packedStatusOnCookingEnabled;

        public bool PackedStatusOnCookingEnabled
        {
            get
            {
                lock (_sync)
                {
                    // The first read loads the value. Once a load has run, even a failed one, the
                    // field is never null again, so later reads do not reload until Refresh.
                    if (_packedStatusOnCookingEnabled == null)
                    {
                        RefreshInternal();
                    }

                    return _packedStatusOnCookingEnabled == true;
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
                var packedStatusOnCookingEnabled = PluginContext.Operations.GetHostRestaurant().PackedStatusOnCookingEnabled;
                // Logging only on a change keeps repeated refreshes quiet; the first successful
                // load always logs because the field starts as null.
                if (_packedStatusOnCookingEnabled != packedStatusOnCookingEnabled)
                {
                    PluginContext.Log.Info($"[RestaurantSettings] PackedStatusOnCookingEnabled={packedStatusOnCookingEnabled}");
                }

                _packedStatusOnCookingEnabled = packedStatusOnCookingEnabled;
            }
            catch (Exception exception)
            {
                PluginContext.Log.Warn("[RestaurantSettings] Unable to read restaurant settings: " + exception.Message);
                // A failed read keeps the last known value, or false if no value was ever read.
                _packedStatusOnCookingEnabled = _packedStatusOnCookingEnabled ?? false;
            }
        }
    }
}
