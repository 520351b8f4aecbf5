/*
 * Keeps an in-memory set of arrivals orders, built by the order factory from front orders and
 * their kitchen orders. Initialize does a full build from the operations API. AddOrUpdateOrder and
 * AddOrUpdateKitchenOrder patch single entries, while Invalidate and Refresh clear everything and
 * rebuild under the same lock. Orders with a base order live in _ordersById, keyed by base order
 * id. Kitchen orders whose base order cannot be resolved live in _kitchenOrdersById, keyed by
 * kitchen order id. GetAllOrders and GetOrdersByIds read both maps without taking the lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Arrivals.Models;
using Brarovo.Front.Api.Arrivals.Settings;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.Arrivals.Services
{
    public class OrderCacheService
    {
        private readonly ArrivalsOrderFactory _orderFactory;
        private readonly AppSettings _appSettings;
        
        /// <summary>
        /// Set only at the end of a successful Initialize and cleared by Reload. It is volatile so
        /// that IsInitialized can read it without taking the lock.
        /// </summary>
        private volatile bool _initialized;

        /// <summary>
        /// Built orders keyed by base order id. GetAllOrders keeps these over kitchen-only entries
        /// with the same Id.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Order> _ordersById = new ConcurrentDictionary<Guid, Order>();
        /// <summary>
        /// Orders built from a kitchen order alone, keyed by the kitchen order id, for when no base
        /// order could be resolved.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Order> _kitchenOrdersById = new ConcurrentDictionary<Guid, Order>();
        /// <summary>
        /// Latest kitchen order seen for each base order id. It holds one kitchen order per base
        /// order, so a later one with the same BaseOrderId replaces the earlier one.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IKitchenOrder> _kitchenByBaseOrderId = new ConcurrentDictionary<Guid, IKitchenOrder>();
        
        public OrderCacheService(
            ArrivalsOrderFactory orderFactory,
            AppSettings appSettings)
        {
            _orderFactory = orderFactory ?? throw new System.ArgumentNullException(nameof(orderFactory));
            _appSettings = appSettings ?? throw new System.ArgumentNullException(nameof(appSettings));
        }

        public bool IsInitialized => _initialized;

        /// <summary>
        /// Serializes Initialize and Reload, and the update methods briefly enter it so they wait
        /// out a rebuild in progress. Monitor locks are reentrant, so Reload can call Initialize
        /// while already holding it.
        /// </summary>
        private readonly object _initLock = new object();

        /// <summary>
        /// Throttles rapid Invalidate calls that can occur when a bulk operation
        /// fires many kitchen observer events simultaneously.
        /// </summary>
        private DateTime _lastInvalidateTime = DateTime.MinValue;
        /// <summary>
        /// Example: an Invalidate at 0 s reloads, one at 3 s is skipped and logs "3.0s ago", and
        /// one at 6 s reloads again. The very first call passes because the last time starts at
        /// DateTime.MinValue.
        /// </summary>
        private static readonly TimeSpan InvalidateCooldown = TimeSpan.FromSeconds(5);

        
        /// <summary>
        /// Returns at once when already initialized. On an exception the error is logged and
        /// _initialized stays false, keeping whatever entries were already written. A later call
        /// runs again and overwrites entries by key.
        /// </summary>
        public void Initialize()
        {
            lock (_initLock)
            {
                if (_initialized)
                {
                    return;
                }
                
                try
                {
                    PluginContext.Log.Info("[OrderCache] Starting full initialization...");

                    var allOrders = PluginContext.Operations.GetOrders();
                    // Materialized into a list because it is walked twice below.
                    var allKitchenOrders = PluginContext.Operations.GetKitchenOrders(loadInfoFromDa: false).ToList();

                    // Kitchen orders with an empty BaseOrderId are not indexed here. If two share
                    // a base order id, the later one in the list wins.
                    foreach (var ko in allKitchenOrders)
                    {
                        if (ko.BaseOrderId != Guid.Empty)
                        {
                            _kitchenByBaseOrderId[ko.BaseOrderId] = ko;
                        }
                    }

                    // Each order gets at most the one kitchen order indexed above. Orders for
                    // which the factory returns null are left out of the cache.
                    foreach (var o in allOrders)
                    {
                        _kitchenByBaseOrderId.TryGetValue(o.Id, out var kitchenOrder);
                        var kitchenOrders = kitchenOrder != null
                            ? new List<IKitchenOrder> { kitchenOrder }
                            : new List<IKitchenOrder>();

                        var order = _orderFactory.MakeOrder(o, _appSettings.WorkWithoutKitchen, kitchenOrders, _appSettings.LogDebug, _appSettings.TestExternalData, _appSettings.PickupCells);
                        if (order != null)
                        {
                            _ordersById[o.Id] = order;
                        }
                    }

                    // Covers kitchen orders whose base order was not built above, for example
                    // because GetOrders did not return it or the factory returned null. The base
                    // order is looked up individually. If it is found, the result goes into
                    // _ordersById; otherwise the kitchen order alone produces a kitchen-only
                    // entry.
                    foreach (var ko in allKitchenOrders)
                    {
                        if (!_ordersById.ContainsKey(ko.BaseOrderId))
                        {
                            // An empty BaseOrderId skips the lookup and goes straight to the
                            // kitchen-only path.
                            var baseOrder = ko.BaseOrderId != Guid.Empty
                                ? PluginContext.Operations.TryGetOrderById(ko.BaseOrderId)
                                : null;

                            if (baseOrder != null)
                            {
                                var kOrders = new List<IKitchenOrder> { ko };
                                var order = _orderFactory.MakeOrder(baseOrder, _appSettings.WorkWithoutKitchen, kOrders, _appSettings.LogDebug, _appSettings.TestExternalData, _appSettings.PickupCells);
                                if (order != null)
                                {
                                    _ordersById[baseOrder.Id] = order;
                                }
                            }
                            else
                            {
                                var order = _orderFactory.MakeOrder(ko, _appSettings.LogDebug);
                                if (order != null)
                                {
                                    _kitchenOrdersById[ko.Id] = order;
                                }
                            }
                        }
                    }

                    // Set only after all three passes complete, so a failure midway leaves
                    // IsInitialized false.
                    _initialized = true;
                    PluginContext.Log.Info($"[OrderCache] Initialized: {_ordersById.Count} orders + {_kitchenOrdersById.Count} kitchen-only orders.");
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"[OrderCache] Initialize failed: {ex}");
                }
            }
        }
        
        /// <summary>
        /// Adds or updates a single order in the cache (partial refresh).
        /// If the factory produces no order for it, removes it from cache if present.
        /// </summary>
        public void AddOrUpdateOrder(IOrder order)
        {
            lock (_initLock)
            {
                // Waits for a running initialization or reload to finish
            }
            
            // A null order cannot be patched, so this falls back to a full reload through
            // Invalidate, which is subject to the cooldown.
            if (order == null)
            {
                Invalidate();
                return;
            }
            
            try
            {
                IKitchenOrder kitchenOrder;
                try
                {
                    // Deleted orders skip the kitchen lookup, which removes their kitchen link
                    // below. If the lookup throws, the previously indexed kitchen order is reused.
                    kitchenOrder = order.Status != OrderStatus.Deleted
                        ? PluginContext.Operations.TryGetKitchenOrderByOrder(order)
                        : null;
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn($"[OrderCache] Unable to get actual kitchen order for orderId={order.Id}: {ex.Message}");
                    _kitchenByBaseOrderId.TryGetValue(order.Id, out kitchenOrder);
                }

                // Keeps the base-order index matching the kitchen order this refresh actually
                // used.
                if (kitchenOrder != null)
                {
                    _kitchenByBaseOrderId[order.Id] = kitchenOrder;
                }
                else
                {
                    _kitchenByBaseOrderId.TryRemove(order.Id, out _);
                }

                var kitchenOrders = kitchenOrder != null
                    ? new List<IKitchenOrder> { kitchenOrder }
                    : new List<IKitchenOrder>();

                var refreshedOrder = _orderFactory.MakeOrder(order, _appSettings.WorkWithoutKitchen, kitchenOrders, _appSettings.LogDebug, _appSettings.TestExternalData, _appSettings.PickupCells);

                // A null result means the factory no longer produces an order for it, so any
                // cached entry is removed.
                if (refreshedOrder != null)
                {
                    _ordersById[order.Id] = refreshedOrder;
                }
                else
                {
                    _ordersById.TryRemove(order.Id, out _);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[OrderCache] AddOrUpdateOrder failed for orderId={order.Id}: {ex}");
                // Fall back to safe full refresh on error
                Invalidate();
            }
        }
        
        /// <summary>
        /// Adds or updates a kitchen-only order in the cache.
        /// If the corresponding BaseOrder exists in cache, updates that order instead.
        /// </summary>
        public void AddOrUpdateKitchenOrder(IKitchenOrder kitchenOrder)
        {
            lock (_initLock)
            {
                // Waits for a running initialization or reload to finish
            }
            
            if (kitchenOrder == null)
            {
                Invalidate();
                return;
            }
            
            try
            {
                // The index is updated before branching, so later single-order refreshes and
                // lookups see this kitchen order for its base order.
                if (kitchenOrder.BaseOrderId != Guid.Empty)
                {
                    _kitchenByBaseOrderId[kitchenOrder.BaseOrderId] = kitchenOrder;
                }
                
                // If BaseOrder exists in cache, refresh it with the updated kitchen order
                if (kitchenOrder.BaseOrderId != Guid.Empty && _ordersById.ContainsKey(kitchenOrder.BaseOrderId))
                {
                    // The base order is already represented in _ordersById, so any kitchen-only
                    // entry for this kitchen order is dropped to avoid showing it twice.
                    _kitchenOrdersById.TryRemove(kitchenOrder.Id, out _);
                    var baseOrder = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);
                    if (baseOrder != null)
                    {
                        var orders = new List<IKitchenOrder> { kitchenOrder };
                        var refreshedOrder = _orderFactory.MakeOrder(baseOrder, _appSettings.WorkWithoutKitchen, orders, _appSettings.LogDebug, _appSettings.TestExternalData, _appSettings.PickupCells);

                        if (refreshedOrder != null)
                        {
                            _ordersById[kitchenOrder.BaseOrderId] = refreshedOrder;
                        }
                        else
                        {
                            _ordersById.TryRemove(kitchenOrder.BaseOrderId, out _);
                        }
                    }
                    else
                    {
                        // BaseOrder was likely deleted or cancelled and removed from iikoFront DB.
                        // Remove it from _ordersById and fall back to a kitchen-only representation
                        // so that _kitchenOrdersById stays consistent, and log for diagnosability.
                        PluginContext.Log.Info($"[OrderCache] Base order {kitchenOrder.BaseOrderId} not found for kitchen order {kitchenOrder.Number} (status={ArrivalsOrderFactory.GetKitchenStatusFromItems(kitchenOrder)}). Falling back to kitchen-only entry.");
                        _ordersById.TryRemove(kitchenOrder.BaseOrderId, out _);
                        var koOrder = _orderFactory.MakeOrder(kitchenOrder, _appSettings.LogDebug);
                        if (koOrder != null)
                        {
                            _kitchenOrdersById[kitchenOrder.Id] = koOrder;
                        }
                        else
                        {
                            _kitchenOrdersById.TryRemove(kitchenOrder.Id, out _);
                        }
                    }

                    // This branch always returns, so the code below runs only when the base order
                    // was not already cached.
                    return;
                }

                // Kitchen-only order — try to resolve BaseOrder from DB before falling back
                // to kitchen-synthetic mode.
                if (kitchenOrder.BaseOrderId != Guid.Empty)
                {
                    // The base order exists but was not cached yet, so the order is promoted into
                    // _ordersById and any kitchen-only entry is dropped. If the factory returns
                    // null, nothing is stored for it.
                    var baseOrder = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);
                    if (baseOrder != null)
                    {
                        _kitchenOrdersById.TryRemove(kitchenOrder.Id, out _);
                        var orders = new List<IKitchenOrder> { kitchenOrder };
                        var order = _orderFactory.MakeOrder(baseOrder, _appSettings.WorkWithoutKitchen, orders, _appSettings.LogDebug, _appSettings.TestExternalData, _appSettings.PickupCells);
                        if (order != null)
                        {
                            _ordersById[kitchenOrder.BaseOrderId] = order;
                        }

                        return;
                    }
                }

                // True kitchen-only order (no BaseOrder in iikoFront DB)
                var orderFromKitchen = _orderFactory.MakeOrder(kitchenOrder, _appSettings.LogDebug);
                // Reached for an empty BaseOrderId, or when the lookup found no base order. The
                // result is stored under the kitchen order's own id.
                if (orderFromKitchen != null)
                {
                    _kitchenOrdersById[kitchenOrder.Id] = orderFromKitchen;
                }
                else
                {
                    _kitchenOrdersById.TryRemove(kitchenOrder.Id, out _);
                }
            }
            catch (Exception ex)
            {
                // Any failure falls back to Invalidate, which may skip the reload if the cooldown
                // is active.
                PluginContext.Log.Error($"[OrderCache] AddOrUpdateKitchenOrder failed for kitchenOrderId={kitchenOrder.Id}: {ex}");
                Invalidate();
            }
        }
        
        /// <summary>
        /// Merges both maps and drops duplicate ids in favour of the _ordersById entry, since its
        /// values are added first. All entries with an empty Id are kept. Example: ids A and B in
        /// _ordersById plus B and C kitchen-only give A, B (from _ordersById) and C, sorted with
        /// the latest StartCookingTime first.
        /// </summary>
        public List<Order> GetAllOrders()
        {
            var allOrders = _ordersById.Values.ToList();
            allOrders.AddRange(_kitchenOrdersById.Values);

            var invalidOrders = allOrders.Where(x => x.Id == Guid.Empty).ToList();

            var mergedOrders = allOrders
                .Where(x => x.Id != Guid.Empty)
                .GroupBy(o => o.Id)
                .Select(g => g.First())
                .ToList();

            mergedOrders.AddRange(invalidOrders);

            return mergedOrders.OrderByDescending(x => x.StartCookingTime).ToList();
        }
        
        /// <summary>
        /// Returns cached orders whose IDs are present in the provided set.
        /// Useful for partial-refresh broadcasts that only need to send changed orders.
        /// </summary>
        public List<Order> GetOrdersByIds(HashSet<Guid> orderIds)
        {
            // Does no de-duplication: an id present in both maps appears twice, with _ordersById
            // matches placed before kitchen-only ones. Ids found in neither map are skipped.
            var result = new List<Order>();

            foreach (var orderId in orderIds)
            {
                if (_ordersById.TryGetValue(orderId, out var fromOrders))
                {
                    result.Add(fromOrders);
                }
            }

            foreach (var orderId in orderIds)
            {
                if (_kitchenOrdersById.TryGetValue(orderId, out var fromKitchen))
                {
                    result.Add(fromKitchen);
                }
            }

            return result;
        }
        
        /// <summary>
        /// Throttled reload used by the update methods on null input or failure. Calls within the
        /// cooldown are logged and ignored.
        /// </summary>
        public void Invalidate()
        {
            // Throttle rapid invalidations: if the last invalidate happened within
            // the cooldown window, skip to prevent a cascade from kitchen observer
            // events triggering repeated heavy DB reloads.
            var now = DateTime.UtcNow;
            if (now - _lastInvalidateTime < InvalidateCooldown)
            {
                PluginContext.Log.Warn(
                    $"[OrderCache] Invalidate skipped: cooldown active, " +
                    $"last invalidate was {(now - _lastInvalidateTime).TotalSeconds:F1}s ago");
                return;
            }

            // Recorded before reloading, so a reload that fails still starts a new cooldown.
            _lastInvalidateTime = now;
            Reload();
        }
        
        /// <summary>
        /// Explicit refresh — always executes full reload (use after bootstrap, settings change, or full refresh).
        /// </summary>
        public void Refresh()
        {
            // Bypasses the cooldown and does not update _lastInvalidateTime, so an Invalidate
            // right after a Refresh still reloads.
            Reload();
        }
        
        private void Reload()
        {
            lock (_initLock)
            {
                PluginContext.Log.Warn("[OrderCache] Invalidating cache, will reload...");

                // All three maps and the flag are reset under the lock before the rebuild. The
                // read methods do not take the lock, so they can see an empty or partial cache
                // while Initialize runs.
                _ordersById.Clear();
                _kitchenOrdersById.Clear();
                _kitchenByBaseOrderId.Clear();
                _initialized = false;
                
                Initialize();
            }
        }
    }
}
