/*
 * Keeps kitchen order data, keyed by kitchen order id, in a concurrent in-memory dictionary backed
 * by a JSON file in the plugin's data storage directory. The static constructor loads the file on
 * first use. Adding, updating and removing change only memory, and the file is rewritten only when
 * Save runs; RemoveOrderData calls Save itself when it removes something. RemoveOutdatedData uses
 * each entry's LastUpdated time.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.Arrivals.Services
{
    internal static class ExternalDataStorage
    {
        private static readonly ConcurrentDictionary<Guid, KitchenOrderData> Data;
        private static readonly object _saveLock = new();

        private const string FileName = "externalData.json";
        /// <summary>
        /// This is initialised before the static constructor body runs, so
        /// PluginContext.Integration must be available when the class is first touched.
        /// </summary>
        private static readonly string FilePath = Path.Combine(
            PluginContext.Integration.GetDataStorageDirectoryPath(),
            FileName);

        static ExternalDataStorage()
        {
            var saveLoaded = true;
            try
            {
                if (!File.Exists(FilePath))
                {
                    PluginContext.Log.Info($"External data file not found at '{FilePath}', starting with empty storage.");
                    Data = new ConcurrentDictionary<Guid, KitchenOrderData>();
                    return;
                }

                // A null parse result counts as an empty list. Duplicate kitchen order ids make
                // ToDictionary throw, and the catch then starts empty storage, as it does for
                // unreadable or invalid JSON.
                var list = JsonConvert.DeserializeObject<KitchenOrderData[]>(File.ReadAllText(FilePath))
                           ?? Array.Empty<KitchenOrderData>();
                Data = new ConcurrentDictionary<Guid, KitchenOrderData>(
                    list.ToDictionary(o => o.KitchenOrderId));
            }
            catch (Exception ex)
            {
                Data = new ConcurrentDictionary<Guid, KitchenOrderData>();
                PluginContext.Log.Error($"Failed to load '{FilePath}', starting with empty storage: {ex}");
                // The file that could not be loaded is kept as ".bak" before the save below.
                try
                {
                    File.Copy(FilePath, FilePath + ".bak", true);
                }
                catch (Exception copyException)
                {
                    PluginContext.Log.Error($"Failed to keep '{FilePath}', it is not overwritten now: {copyException}");
                    saveLoaded = false;
                }
            }
            finally
            {
                // Runs on every path but a failed copy above, so the file is rewritten right after
                // loading with whatever the dictionary holds, including empty storage.
                if (saveLoaded)
                {
                    Save();
                }
            }
        }

        public static void AddData(KitchenOrderData item)
        {
            item.LastUpdated = DateTime.Now;
            // If the id is already present, the stored entry is kept and this item is dropped,
            // though its LastUpdated has already been set.
            Data.TryAdd(item.KitchenOrderId, item);
        }
        
        public static void AddOrUpdate(KitchenOrderData item)
        {
            PluginContext.Log.Info(string.Format("Adding/updating data for order {0}, number={1}", item.KitchenOrderId, ResolveOrderNumber(item)));
            item.LastUpdated = DateTime.Now;
            Data.AddOrUpdate(item.KitchenOrderId, item, (_, __) => item);
        }

        /// <summary>
        /// Resolves the order number for log output; returns "n/a" when it
        /// cannot be resolved.
        /// </summary>
        private static string ResolveOrderNumber(KitchenOrderData item)
        {
            try
            {
                // Lookup order: the item's own BaseOrderId, then the BaseOrderId of the matching
                // kitchen order, then the kitchen order id itself.
                var baseId = item.BaseOrderId ?? Guid.Empty;
                if (baseId == Guid.Empty)
                {
                    // Fall back to the base order id of the matching kitchen order.
                    var kitchenOrder = PluginContext.Operations.GetKitchenOrders(false)
                        .FirstOrDefault(ko => ko != null && ko.Id == item.KitchenOrderId);
                    baseId = kitchenOrder?.BaseOrderId ?? Guid.Empty;
                }

                if (baseId == Guid.Empty)
                {
                    baseId = item.KitchenOrderId;
                }

                var order = PluginContext.Operations.TryGetOrderById(baseId);
                return order is null ? "n/a" : order.Number.ToString();
            }
            catch
            {
                return "n/a";
            }
        }

        public static void Save()
        {
            try
            {
                // The values are copied before the lock is taken; the lock only keeps two writes
                // of the file from overlapping.
                var json = JsonConvert.SerializeObject(Data.Values.ToArray());

                lock (_saveLock)
                {
                    File.WriteAllText(FilePath, json);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown, so callers keep running even when the data may
                // not have reached disk.
                PluginContext.Log.Error($"Failed to save ExternalDataStorage: {ex}");
            }
        }

        internal static KitchenOrderData GetData(Guid orderId)
        {
            Data.TryGetValue(orderId, out var data);
            return data;
        }

        internal static int RemoveOutdatedData()
        {
            // Uses local time, one day back: an entry updated 25 hours ago is removed, while one
            // updated 23 hours ago stays.
            var threshold = DateTime.Now.AddDays(-1);

            var removed = Data
                .Where(kvp => kvp.Value.LastUpdated < threshold)
                .Select(kvp => kvp.Key)
                .ToList(); // снимок, чтобы не менять коллекцию при переборе

            // Counts only the keys this call actually removed, in case another thread removed one
            // first; nothing is saved here.
            return removed.Count(key => Data.TryRemove(key, out _));
        }

        internal static void Remove(KitchenOrderData kitchenOrderData)
        {
            Data.TryRemove(kitchenOrderData.KitchenOrderId, out _);
        }

        /// <summary>
        /// Удаляет записи, относящиеся к заказу: по ключу и/или по BaseOrderId
        /// (на случай разных ключей в кэше). Возвращает количество удалённых записей.
        /// Save() вызывается только когда что-то удалено — иначе впустую перезаписывается файл.
        /// </summary>
        internal static int RemoveOrderData(Guid orderKey, Guid kitchenOrderId)
        {
            // A Guid.Empty argument switches off its own test. For example, orderKey A with an
            // empty kitchenOrderId removes the entry keyed A and every entry whose BaseOrderId is
            // A.
            var toRemove = Data
                .Where(kvp =>
                    (kitchenOrderId != Guid.Empty && kvp.Key == kitchenOrderId) ||
                    (orderKey != Guid.Empty && (kvp.Key == orderKey || kvp.Value.BaseOrderId == orderKey)))
                .Select(kvp => kvp.Key)
                .ToList(); // снимок, чтобы не менять коллекцию при переборе

            var removedCount = toRemove.Count(key => Data.TryRemove(key, out _));

            if (removedCount > 0)
            {
                Save();
            }

            return removedCount;
        }

        internal static KitchenOrderData[] GetDataToRead()
        {
            // Returns a copy, so callers can enumerate it while the dictionary changes.
            return Data.Values.ToArray();
        }
    }
}
