/*
 * Keeps kitchen-order data in an in-memory concurrent dictionary keyed by KitchenOrderId, loaded
 * once by the static constructor from a JSON file in the plugin's data storage directory. Callers
 * add, replace, look up and prune entries. Only RemoveOrderData and the constructor write the file
 * through Save; every other change stays in memory until Save is called. The LastUpdated stamp set
 * on adding drives the one-day pruning in RemoveOutdatedData.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Arrivals.CustomDataModel;

namespace Brarovo.Front.Api.Arrivals.Services {
    internal static class ExternalDataStorage {
        private static readonly ConcurrentDictionary<Guid, KitchenOrderData> Data;
        private static readonly object _saveLock = new object();

        private const string FileName = "externalData.json";
        private static readonly string FilePath;

        static ExternalDataStorage() {
            FilePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), FileName);
            var saveLoaded = true;
            try {
                if (!File.Exists(FilePath)) {
                    PluginContext.Log.Info($"External data file not found at '{FilePath}', starting with empty storage.");
                    Data = new ConcurrentDictionary<Guid, KitchenOrderData>();
                } else {
                    var json = File.ReadAllText(FilePath);
                    var items = JsonConvert.DeserializeObject<KitchenOrderData[]>(json) ?? Array.Empty<KitchenOrderData>();
                    // Duplicate KitchenOrderId values make ToDictionary throw, so such a file goes
                    // through the catch below and storage starts empty.
                    Data = new ConcurrentDictionary<Guid, KitchenOrderData>(items.ToDictionary(o => o.KitchenOrderId));
                }
            } catch (Exception ex) {
                Data = new ConcurrentDictionary<Guid, KitchenOrderData>();
                PluginContext.Log.Error($"Failed to load '{FilePath}', starting with empty storage: {ex}");
                // The file that could not be loaded is kept as ".bak" before the save below.
                try {
                    File.Copy(FilePath, FilePath + ".bak", true);
                } catch (Exception copyException) {
                    PluginContext.Log.Error($"Failed to keep '{FilePath}', it is not overwritten now: {copyException}");
                    saveLoaded = false;
                }
                return;
            } finally {
                // Runs on every path but a failed copy above, so the file is rewritten from
                // whatever Data then holds.
                if (saveLoaded) {
                    Save();
                }
            }
        }

        /// <summary>
        /// TryAdd keeps an existing entry under the same key, but LastUpdated is still set on the
        /// passed item.
        /// </summary>
        public static void AddData(KitchenOrderData item) {
            item.LastUpdated = DateTime.Now;
            Data.TryAdd(item.KitchenOrderId, item);
        }
        public static void AddOrUpdate(KitchenOrderData item) {
            PluginContext.Log.Info($"Adding/updating data for order {item.KitchenOrderId}, number={ResolveOrderNumber(item)}");
            item.LastUpdated = DateTime.Now;
            Data.AddOrUpdate(item.KitchenOrderId, item, (_, __) => item);
        }

        /// <summary>
        /// Used only for the log line; any exception in the lookup chain yields "n/a" so logging
        /// never breaks AddOrUpdate.
        /// </summary>
        private static string ResolveOrderNumber(KitchenOrderData item) {
            try {
                var baseOrderId = item.BaseOrderId ?? Guid.Empty;
                if (baseOrderId == Guid.Empty) {
                    // fallback: поискать KitchenOrder в текущих KitchenOrders
                    var kitchenOrder = PluginContext.Operations.GetKitchenOrders(false)
                        .FirstOrDefault(ko => ko != null && ko.Id == item.KitchenOrderId);
                    baseOrderId = kitchenOrder?.BaseOrderId ?? Guid.Empty;
                }
                if (baseOrderId == Guid.Empty) {
                    // último recurso: tentar pela própria KitchenOrderId
                    baseOrderId = item.KitchenOrderId;
                }
                var order = PluginContext.Operations.TryGetOrderById(baseOrderId);
                return order?.Number.ToString() ?? "n/a";
            } catch {
                return "n/a";
            }
        }

        /// <summary>
        /// The dictionary is snapshotted and serialized outside the lock; only the file write is
        /// serialized between threads. Errors are logged and swallowed, so callers cannot tell
        /// whether the write succeeded.
        /// </summary>
        public static void Save() {
            try {
                string json = JsonConvert.SerializeObject(Data.Values.ToArray());
                lock (_saveLock) {
                    File.WriteAllText(FilePath, json);
                }
            } catch (Exception ex) {
                PluginContext.Log.Error($"Failed to save ExternalDataStorage: {ex}");
            }
        }

        internal static KitchenOrderData GetData(Guid OrderId) {
            return Data.TryGetValue(OrderId, out var data) ? data : null;
        }

        /// <summary>
        /// An entry last updated 25 hours ago falls below the threshold and is removed; one updated
        /// 23 hours ago stays. Count includes only keys this call actually removed. Nothing is
        /// saved here.
        /// </summary>
        internal static int RemoveOutdatedData() {
            var threshold = DateTime.Now.AddDays(-1);
            var keysToRemove = Data.Where(kvp => kvp.Value.LastUpdated < threshold)
                .Select(kvp => kvp.Key)
                .ToList();
            int removed = keysToRemove.Count(key => Data.TryRemove(key, out _));
            return removed;
        }

        internal static void Remove(KitchenOrderData kitchenOrderData) {
            Data.TryRemove(kitchenOrderData.KitchenOrderId, out _);
        }

        /// <summary>
        /// A Guid.Empty argument turns off its own criterion, so passing Guid.Empty for both
        /// removes nothing. orderKey matches either an entry's key or its BaseOrderId. The file is
        /// rewritten only when at least one entry was removed.
        /// </summary>
        internal static int RemoveOrderData(Guid orderKey, Guid kitchenOrderId) {
            var keysToRemove = Data.Where(kvp =>
                    (kitchenOrderId != Guid.Empty && kvp.Key == kitchenOrderId) ||
                    (orderKey != Guid.Empty && (kvp.Key == orderKey || kvp.Value.BaseOrderId == orderKey)))
                .Select(kvp => kvp.Key)
                .ToList();
            int removed = keysToRemove.Count(key => Data.TryRemove(key, out _));
            if (removed > 0)
                Save();
            return removed;
        }

        /// <summary>
        /// The array is a point-in-time copy, but its elements are the same stored objects, so
        /// changing them changes storage.
        /// </summary>
        internal static KitchenOrderData[] GetDataToRead() {
            return Data.Values.ToArray();
        }
    }
}
