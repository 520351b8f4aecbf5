/*
 * Keeps the screen's orders in memory as three maps: orders built from a base order and keyed by
 * order id, kitchen-only entries keyed by ArrivalsOrderFactory.GetOrderKey, and the latest kitchen
 * order for each base order id. Load builds all three from the operations snapshot and swaps them
 * in. Event handlers then patch the live maps through the AddOrUpdate and Remove methods, each of
 * which rebuilds the affected entry through the factory. A null event or a failed update falls
 * back to Invalidate, which reloads unless another invalidate ran within the last five seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Brarovo.Front.Api.Arrivals.Models;
using Brarovo.Front.Api.Arrivals.Settings;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.Arrivals.Services
{
    /// <summary>
    /// In-memory cache of the transformed screen orders (operative orders and kitchen-only orders).
    /// Reloaded whenever screen filters change, and kept in sync with incremental events.
    /// 
    /// Publication is lock-free: a reload publishes its result by a few volatile reference swaps - readers never block and never see half-filled maps.
    /// Incremental updates are applied under <see cref="_initLock"/> to avoid lost updates between concurrent event handlers.
    /// </summary>
    public class OrderCacheService
    {
        /// <summary>
        /// Reload clears this flag before calling Load, and only a successful Load sets it again.
        /// So it reads false while a reload runs and stays false after a failed one, which lets a
        /// later Initialize retry.
        /// </summary>
        private volatile bool _initialized;
        /// <summary>
        /// Applies only to Invalidate; Refresh and Rebuild ignore it.
        /// </summary>
        private static readonly TimeSpan InvalidateCooldown = TimeSpan.FromSeconds(5);

        private readonly ArrivalsOrderFactory _orderFactory;
        private readonly AppSettings _appSettings;

        /// <summary>
        /// Entries built from a base order, with or without its kitchen order, keyed by the base
        /// order id; a factory result of null means the order is not stored.
        /// </summary>
        private volatile ConcurrentDictionary<Guid, Order> _ordersById = new ConcurrentDictionary<Guid, Order>();
        /// <summary>
        /// Entries for kitchen orders whose base order could not be found, keyed by
        /// ArrivalsOrderFactory.GetOrderKey of the kitchen order.
        /// </summary>
        private volatile ConcurrentDictionary<Guid, Order> _kitchenOrdersById = new ConcurrentDictionary<Guid, Order>();
        /// <summary>
        /// Only one kitchen order is held per base order id, so a later one for the same base
        /// replaces the earlier one; kitchen orders with an empty BaseOrderId are never indexed
        /// here.
        /// </summary>
        private volatile ConcurrentDictionary<Guid, IKitchenOrder> _kitchenByBaseOrderId = new ConcurrentDictionary<Guid, IKitchenOrder>();

        /// <summary>
        /// Serializes Initialize, reloads and every incremental update; the read methods never take
        /// it.
        /// </summary>
        private readonly object _initLock = new object();
        /// <summary>
        /// Written only by Invalidate, which reads and sets it outside the lock.
        /// </summary>
        private DateTime _lastInvalidateTime = DateTime.MinValue;

        public OrderCacheService(ArrivalsOrderFactory orderFactory, AppSettings appSettings)
        {
            _orderFactory = orderFactory ?? throw new ArgumentNullException(nameof(orderFactory));
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        }

        public bool IsInitialized => _initialized;

        public void Initialize()
        {
            // The flag is checked under the lock, so concurrent callers load at most once; after a
            // successful load later calls return at once.
            lock (_initLock)
            {
                if (_initialized)
                    return;

                Load("startup", isWarning: false);
            }
        }

        /// <summary>
        /// Builds a fresh snapshot from operations and publishes it atomically.
        /// </summary>
        private void Load(string reason, bool isWarning)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                var orders = PluginContext.Operations.GetOrders(false, false);
                // Materialized because the kitchen orders are walked twice below.
                var kitchenOrders = PluginContext.Operations.GetKitchenOrders(false).ToList();

                var newOrders = new ConcurrentDictionary<Guid, Order>();
                var newKitchenOnly = new ConcurrentDictionary<Guid, Order>();
                var newKitchenByBase = new ConcurrentDictionary<Guid, IKitchenOrder>();

                // Indexing first lets the order pass attach each order's kitchen order by lookup;
                // if two kitchen orders share a base id, the later one in the list wins.
                foreach (var ko in kitchenOrders)
                {
                    if (ko.BaseOrderId != Guid.Empty)
                        newKitchenByBase[ko.BaseOrderId] = ko;
                }

                foreach (var order in orders)
                {
                    // An order without a kitchen order is still built, with an empty kitchen set.
                    newKitchenByBase.TryGetValue(order.Id, out var ko);
                    var kitchenSet = ko != null ? new List<IKitchenOrder> { ko } : new List<IKitchenOrder>();
                    var item = _orderFactory.MakeOrder(
                        order,
                        _appSettings.WorkWithoutKitchen,
                        kitchenSet,
                        _appSettings.LogDebug,
                        _appSettings.TestExternalData,
                        _appSettings.PickupCells);

                    if (item != null)
                        newOrders[order.Id] = item;
                }

                // The second pass covers kitchen orders whose base order did not produce an entry
                // above, either because it was missing from GetOrders or because the factory
                // rejected it.
                foreach (var ko in kitchenOrders)
                {
                    if (newOrders.ContainsKey(ko.BaseOrderId))
                        continue;

                    // A rejected base order is fetched and built again here; if the factory
                    // rejects it again, the continue below still skips the kitchen-only path, so
                    // nothing is shown for it.
                    var order = ko.BaseOrderId != Guid.Empty ? PluginContext.Operations.TryGetOrderById(ko.BaseOrderId) : null;
                    if (order != null)
                    {
                        var item = _orderFactory.MakeOrder(
                            order,
                            _appSettings.WorkWithoutKitchen,
                            new List<IKitchenOrder> { ko },
                            _appSettings.LogDebug,
                            _appSettings.TestExternalData,
                            _appSettings.PickupCells);

                        if (item != null)
                            newOrders[order.Id] = item;
                        continue;
                    }

                    // Reached when the base id is empty or the base order cannot be found.
                    var kitchenOnly = _orderFactory.MakeOrder(ko, _appSettings.LogDebug);
                    if (kitchenOnly != null)
                        newKitchenOnly[ArrivalsOrderFactory.GetOrderKey(ko)] = kitchenOnly;
                }

                // Each map is complete before its reference is swapped. The three swaps happen one
                // after another, so a reader between them can see the new orders map beside the
                // previous kitchen-only map.
                _ordersById = newOrders;
                _kitchenOrdersById = newKitchenOnly;
                _kitchenByBaseOrderId = newKitchenByBase;
                _initialized = true;

                var message = $"[OrderCache] Loaded ({reason}): {newOrders.Count} orders + " +
                    $"{newKitchenOnly.Count} kitchen-only orders in {sw.ElapsedMilliseconds} ms";
                if (isWarning)
                    PluginContext.Log.Warn(message);
                else
                    PluginContext.Log.Info(message);
            }
            catch (Exception ex)
            {
                // The maps are untouched on failure; the readers keep the previous snapshot.
                PluginContext.Log.Error($"[OrderCache] Load failed ({reason}), previous cache kept: {ex}");
            }
        }

        // ==================== Incremental updates (called from handlers) ====================

        public void AddOrUpdateOrder(IOrder order)
        {
            // A null event is treated as a sign the cache may be stale, so it triggers a rebuild
            // instead of throwing.
            if (order == null)
            {
                Invalidate();
                return;
            }

            // The lock keeps two handlers from interleaving the read, build and write steps for
            // the same order.
            lock (_initLock)
            {
                UpdateOrderEntry(order);
            }
        }

        private void UpdateOrderEntry(IOrder order)
        {
            try
            {
                IKitchenOrder kitchenOrder;
                try
                {
                    // Deleted orders skip the kitchen lookup; the null result removes the index
                    // entry, and the order is rebuilt without kitchen data.
                    kitchenOrder = order.Status == OrderStatus.Deleted
                        ? null 
                        : PluginContext.Operations.TryGetKitchenOrderByOrder(order);
                } 
                catch (Exception ex) 
                {
                    // If the live lookup throws, the cached kitchen order is used instead, so a
                    // failed lookup does not detach it from the order.
                    PluginContext.Log.Warn($"[OrderCache] Unable to get actual kitchen order for orderId={order.Id}: {ex.Message}");
                    _kitchenByBaseOrderId.TryGetValue(order.Id, out kitchenOrder);
                }

                if (kitchenOrder != null)
                    _kitchenByBaseOrderId[order.Id] = kitchenOrder;
                else
                    _kitchenByBaseOrderId.TryRemove(order.Id, out _);

                var kitchenSet = kitchenOrder != null ? new List<IKitchenOrder> { kitchenOrder } : new List<IKitchenOrder>();
                var item = _orderFactory.MakeOrder(
                    order,
                    _appSettings.WorkWithoutKitchen,
                    kitchenSet,
                    _appSettings.LogDebug,
                    _appSettings.TestExternalData,
                    _appSettings.PickupCells);

                // Drops any kitchen-only entry stored under this order id, so the order does not
                // appear in both maps.
                _kitchenOrdersById.TryRemove(order.Id, out _);

                if (item != null)
                    _ordersById[order.Id] = item;
                else
                    _ordersById.TryRemove(order.Id, out _);   // the order is no longer displayable
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[OrderCache] AddOrUpdateOrder failed for orderId={order.Id}: {ex}");
                // Any failure logs and requests a rebuild; the maps may hold a partly applied
                // update until that reload runs.
                Invalidate();
            }
        }

        public void AddOrUpdateKitchenOrder(IKitchenOrder kitchenOrder)
        {
            // A null event is treated like a null order event and requests a rebuild.
            if (kitchenOrder == null)
            {
                Invalidate();
                return;
            }

            lock (_initLock)
            {
                UpdateKitchenOrderEntry(kitchenOrder);
            }
        }

        private void UpdateKitchenOrderEntry(IKitchenOrder kitchenOrder)
        {
            try
            {
                // Chooses among three cases: the base order already has an entry; the base order
                // exists but has no entry; or there is no usable base order, which leaves a
                // kitchen-only entry.
                var key = ArrivalsOrderFactory.GetOrderKey(kitchenOrder);

                // Recorded as the latest kitchen order for its base, even if a different kitchen
                // order was indexed there before.
                if (kitchenOrder.BaseOrderId != Guid.Empty)
                    _kitchenByBaseOrderId[kitchenOrder.BaseOrderId] = kitchenOrder;

                if (kitchenOrder.BaseOrderId != Guid.Empty && _ordersById.ContainsKey(kitchenOrder.BaseOrderId))
                {
                    // Any kitchen-only copy under this key is dropped before the combined entry is
                    // rebuilt.
                    _kitchenOrdersById.TryRemove(key, out _);

                    var baseOrder = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);
                    if (baseOrder != null)
                    {
                        var item = _orderFactory.MakeOrder(
                            baseOrder, 
                            _appSettings.WorkWithoutKitchen,
                            new List<IKitchenOrder> { kitchenOrder },
                            _appSettings.LogDebug,
                            _appSettings.TestExternalData,
                            _appSettings.PickupCells);

                        if (item != null)
                            _ordersById[kitchenOrder.BaseOrderId] = item;
                        else
                            _ordersById.TryRemove(kitchenOrder.BaseOrderId, out _);
                    }
                    else
                    {
                        // The base order has disappeared, so its combined entry is removed and the
                        // kitchen order is shown on its own; the status is computed only for this
                        // log line.
                        PluginContext.Log.Info($"[OrderCache] Base order {kitchenOrder.BaseOrderId} not found for kitchen order {kitchenOrder.Number} (status={_orderFactory.GetKitchenStatusFromItems(kitchenOrder, null)}). Falling back to kitchen-only entry.");
                        _ordersById.TryRemove(kitchenOrder.BaseOrderId, out _);
                        var item = _orderFactory.MakeOrder(kitchenOrder, _appSettings.LogDebug);
                        if (item != null)
                            _kitchenOrdersById[key] = item;
                        else
                            _kitchenOrdersById.TryRemove(key, out _);
                    }
                    return;
                }

                // The base order has no cached entry yet. If it can now be fetched, a combined
                // entry is built; if the factory returns null, neither map gets an entry for it.
                if (kitchenOrder.BaseOrderId != Guid.Empty)
                {
                    var order = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);
                    if (order != null)
                    {
                        _kitchenOrdersById.TryRemove(key, out _);
                        var item = _orderFactory.MakeOrder(
                            order, 
                            _appSettings.WorkWithoutKitchen,
                            new List<IKitchenOrder> { kitchenOrder },
                            _appSettings.LogDebug,
                            _appSettings.TestExternalData,
                            _appSettings.PickupCells);
                        if (item != null)
                            _ordersById[kitchenOrder.BaseOrderId] = item;
                        return;
                    }
                }

                // Reached when BaseOrderId is empty or the base order cannot be fetched.
                var kitchenOnly = _orderFactory.MakeOrder(kitchenOrder, _appSettings.LogDebug);
                if (kitchenOnly != null)
                    _kitchenOrdersById[key] = kitchenOnly;
                else
                    _kitchenOrdersById.TryRemove(key, out _);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[OrderCache] AddOrUpdateKitchenOrder failed for kitchenOrderId={kitchenOrder.Id}: {ex}");
                Invalidate();
            }
        }

        public bool RemoveOrder(IOrder order)
        {
            // Unlike the AddOrUpdate methods, a null argument throws instead of requesting a
            // rebuild.
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            lock (_initLock)
            {
                return RemoveOrderEntry(order);
            }
        }

        private bool RemoveOrderEntry(IOrder order)
        {
            // Returns true when nothing stays on screen for this order, and false when a
            // kitchen-only entry takes its place or the update fails.
            try
            {
                _ordersById.TryRemove(order.Id, out _);

                // The order may still have its kitchen order on screen
                if (!_kitchenByBaseOrderId.TryGetValue(order.Id, out var kitchenOrder))
                {
                    // No kitchen order is known for this order, so any kitchen-only entry under
                    // its id goes too.
                    _kitchenOrdersById.TryRemove(order.Id, out _);
                    return true;
                }

                // The order's kitchen order is kept on screen as a kitchen-only entry stored under
                // the order id; the index entry in _kitchenByBaseOrderId is left in place.
                var item = _orderFactory.MakeOrder(kitchenOrder, _appSettings.LogDebug);
                if (item != null)
                    _kitchenOrdersById[order.Id] = item;
                else
                    _kitchenOrdersById.TryRemove(order.Id, out _);

                return item == null;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[OrderCache] RemoveOrder failed for orderId={order.Id}: {ex}");
                Invalidate();
                return false;
            }
        }

        public bool RemoveKitchenOrder(IKitchenOrder kitchenOrder)
        {
            // As with RemoveOrder, a null argument throws.
            if (kitchenOrder == null)
                throw new ArgumentNullException(nameof(kitchenOrder));

            lock (_initLock)
            {
                return RemoveKitchenOrderEntry(kitchenOrder);
            }
        }

        private bool RemoveKitchenOrderEntry(IKitchenOrder kitchenOrder)
        {
            var key = ArrivalsOrderFactory.GetOrderKey(kitchenOrder);
            try
            {
                // Returns true when nothing remains for this kitchen order or its base order. It
                // returns false when the base order still exists, when a fallback entry is built,
                // or when the update fails.
                _kitchenOrdersById.TryRemove(key, out _);

                if (kitchenOrder.BaseOrderId == Guid.Empty)
                    return true;

                // The index entry is dropped only if it points at this same kitchen order. If a
                // different kitchen order replaced it, that one is kept in otherKo and used for
                // the rebuild below.
                _kitchenByBaseOrderId.TryGetValue(kitchenOrder.BaseOrderId, out var otherKo);
                if (otherKo != null && otherKo.Id == kitchenOrder.Id)
                {
                    _kitchenByBaseOrderId.TryRemove(kitchenOrder.BaseOrderId, out _);
                    otherKo = null;
                }

                // Whether the base order can still be fetched decides between the kitchen-only
                // fallback and rebuilding the base order.
                var order = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);
                if (order == null)
                {
                    _ordersById.TryRemove(key, out _);
                    if (otherKo == null)
                        return true;

                    var fallback = _orderFactory.MakeOrder(otherKo, _appSettings.LogDebug);
                    if (fallback != null)
                        _kitchenOrdersById[key] = fallback;
                    return fallback == null;
                }

                // The base order is rebuilt with the remaining kitchen order, or with none. The
                // method returns false here even when the factory rejects the result.
                var kitchenSet = otherKo != null ? new List<IKitchenOrder> { otherKo } : new List<IKitchenOrder>();
                var item = _orderFactory.MakeOrder(
                    order, 
                    _appSettings.WorkWithoutKitchen, 
                    kitchenSet,
                    _appSettings.LogDebug,
                    _appSettings.TestExternalData,
                    _appSettings.PickupCells);

                if (item != null)
                    _ordersById[key] = item;
                else
                    _ordersById.TryRemove(key, out _);

                return false;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[OrderCache] RemoveKitchenOrder failed for kitchenOrderId={kitchenOrder.Id}: {ex}");
                // Logs the failure and requests a rebuild; false is returned as for the other
                // failure paths.
                Invalidate();
                return false;
            }
        }

        // ==================== Reads ====================

        public List<Order> GetAllOrders()
        {
            // The map references are read once into locals, so the method works on the maps
            // published at that moment without locking.
            var ordersById = _ordersById;
            var kitchenOnly = _kitchenOrdersById;

            var result = ordersById.Values.ToList();
            result.AddRange(kitchenOnly.Values);
            // The merged list goes through ScreenOrderList.DeduplicateById and is then sorted by
            // StartCookingTime, latest first.
            return ScreenOrderList.DeduplicateById(result, "OrderCache.GetAllOrders")
                .OrderByDescending(x => x.StartCookingTime)
                .ToList();
        }

        /// <summary>
        /// Cached orders (including kitchen-only orders) matching the given order keys.
        /// Missing orders are simply skipped.
        /// </summary>
        public List<Order> GetOrdersByIds(HashSet<Guid> orderIds)
        {
            var ordersById = _ordersById;
            var kitchenOnly = _kitchenOrdersById;

            var result = new List<Order>();
            foreach (var key in orderIds)
            {
                // The orders map is checked first, so a key present in both maps yields the
                // combined entry. The results follow the set's enumeration order and are not
                // sorted.
                if (ordersById.TryGetValue(key, out var order) || kitchenOnly.TryGetValue(key, out order))
                    result.Add(order);
            }
            return result;
        }

        public bool Contains(Guid orderKey)
        {
            // Checks both maps without the lock, so the answer can lag behind an update that is
            // still running.
            return _ordersById.ContainsKey(orderKey) || _kitchenOrdersById.ContainsKey(orderKey);
        }

        // ==================== Rebuild scheduling ====================

        /// <summary>
        /// Requested by an event handler when the cache may have become inconsistent.
        /// Subject to the cooldown - error followed by error doesn't rebuild the same
        /// snapshot over and over again.
        /// </summary>
        public void Invalidate()
        {
            var now = DateTime.UtcNow;
            // The cooldown is measured from the last invalidate that ran; skipped calls do not
            // extend it. Example: a run at 10:00:00 skips a call at 10:00:03, and a call at
            // 10:00:06 runs.
            if (now - _lastInvalidateTime < InvalidateCooldown)
            {
                PluginContext.Log.Warn("[OrderCache] Invalidate skipped: cooldown active, " +
                    $"last invalidate was {(now - _lastInvalidateTime).TotalSeconds:F1}s ago");
                return;
            }
            // The timestamp is set before the reload, so a reload that fails still starts the
            // cooldown.
            _lastInvalidateTime = now;

            Reload("invalidate after an error or an empty event", isWarning: true);
        }

        /// <summary>
        /// Rebuild requested by the app: screen filters have changed. Unlike <see cref="Invalidate"/> this always rebuilds
        /// (a filter change should be honored) and isn't subject to the invalidate cooldown.
        /// </summary>
        public void Refresh()
        {
            Reload("screen filters changed");
        }

        /// <summary>
        /// Scheduled full rebuild of the cache, not subject to the invalidate cooldown.
        /// </summary>
        public void Rebuild()
        {
            Reload("scheduled rebuild");
        }

        /// <summary>
        /// The shared reload tail of <see cref="Invalidate"/> and <see cref="Refresh"/>: force a fresh snapshot
        /// -> the new data will surely appear atomically. If this fails the previous snapshot is kept
        /// (<see cref="Load"/> only publishes on success).
        /// </summary>
        private void Reload(string reason, bool isWarning = false)
        {
            lock (_initLock)
            {
                // Clearing the flag first makes IsInitialized read false until this Load
                // publishes; if it fails, the flag stays false.
                _initialized = false;
                Load(reason, isWarning);
            }
        }
    }
}
