/*
 * Keeps the latest settings of each screen in memory, keyed by ScreenId. It answers two questions
 * across all screens: which external data keys any screen uses, and whether an order's statuses
 * pass any screen's status filters. Every access goes through one lock, so updates and queries
 * from different threads do not interleave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Arrivals.Models;

namespace Brarovo.Front.Api.Arrivals.Services
{
    public class ScreenSettingsStore
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, ScreenSettingsRequest> _screens = new Dictionary<string, ScreenSettingsRequest>();

        public void Update(ScreenSettingsRequest settings)
        {
            lock (_lock)
            {
                // A later update for the same ScreenId replaces the whole earlier entry. A null
                // ScreenId makes the dictionary throw ArgumentNullException.
                _screens[settings.ScreenId] = settings;
                
                // DIAGNOSTIC: Log visible keys count when updating screen settings
                var visibleKeysList = settings.VisibleOrderKeys ?? new List<string>();
                var visibleKeysPreview = string.Join(", ", visibleKeysList.Take(8));
                if (visibleKeysList.Count > 8) visibleKeysPreview += ", ...";
                PluginContext.Log.Info($"Screen settings updated for '{settings.ScreenId}'. Keys: [{string.Join(", ", settings.ExternalDataKeys)}], filters: {settings.OrderStatuses?.Count ?? 0}, visibleKeysCount: {visibleKeysList.Count}, visibleKeysPreview: [{visibleKeysPreview}], total screens: {_screens.Count}");
            }
        }

        /// <summary>
        /// Screens whose key list is null add nothing. Distinct removes exact duplicates, so two
        /// screens sharing a key return it once.
        /// </summary>
        public List<string> GetAllExternalDataKeys()
        {
            lock (_lock)
            {
                return _screens.Values
                    .SelectMany(s => s.ExternalDataKeys ?? Enumerable.Empty<string>())
                    .Distinct()
                    .ToList();
            }
        }

        /// <summary>
        /// Returns true when no screen has any filter. Otherwise it returns true at the first
        /// filter whose StatusType selects a non-empty status that is in its list. Filters with no
        /// statuses or an unknown StatusType are skipped, so if every filter is skipped the result
        /// is false. Example: a single kitchenStatuses filter of ["Ready"] passes kitchenStatus
        /// "Ready" and rejects "Cooking".
        /// </summary>
        public bool OrderMatchesAnyStatusFilter(string kitchenStatus, string deliveryStatus, string balancerStatus)
        {
            lock (_lock)
            {
                // Gather all unique status filters from screens
                var statusFilters = _screens.Values
                    .SelectMany(s => s.OrderStatuses ?? Enumerable.Empty<OrderStatusFilter>())
                    .ToList();

                // If no filters exist, check visible keys in GetClientsScreenData (empty filter = all visible)
                if (!statusFilters.Any())
                {
                   return true;
                }

                foreach (var filter in statusFilters)
                {
                    if (filter.Statuses == null || !filter.Statuses.Any())
                        continue;

                    var matches = filter.StatusType switch
                    {
                        "kitchenStatuses" => !string.IsNullOrEmpty(kitchenStatus) && filter.Statuses.Contains(kitchenStatus),
                        "deliveryStatuses" => !string.IsNullOrEmpty(deliveryStatus) && filter.Statuses.Contains(deliveryStatus),
                        "balancerStatuses" => !string.IsNullOrEmpty(balancerStatus) && filter.Statuses.Contains(balancerStatus),
                        _ => false
                    };

                    if (matches)
                        return true;
                }

                return false;
            }
        }
    }
}
