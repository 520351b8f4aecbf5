/*
 * Keeps kitchen order data in memory in a static concurrent dictionary keyed by KitchenOrderId,
 * loaded from a JSON file in the integration's data storage directory when the class is first
 * used. AddData and AddOrUpdate stamp LastUpdated with local time before storing. Changes reach
 * disk only when Save is called; Save writes a snapshot of all values over the whole file.
 * RemoveOutdatedData prunes by that timestamp, dropping entries untouched for a day.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Arrivals;

namespace Brarovo.Front.Api.Arrivals.Services
{
    internal static class ExternalDataStorage
    {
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
                else
                {
                    // A JSON literal null yields an empty store; duplicate KitchenOrderId values
                    // make ToDictionary throw, which lands in the catch below, so that file is
                    // kept as .bak and storage starts empty.
                    Data = new ConcurrentDictionary<Guid, KitchenOrderData>(
                        (JsonConvert.DeserializeObject<KitchenOrderData[]>(File.ReadAllText(FilePath)) ?? Array.Empty<KitchenOrderData>())
                        .ToDictionary(o => o.KitchenOrderId)
                        );
                }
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
                // Runs on every path but a failed copy above, so the file is rewritten at start
                // even when it was absent or could not be parsed.
                if (saveLoaded)
                {
                    Save();
                }
            }
        }

        public static void AddData(KitchenOrderData item)
        {
            item.LastUpdated = DateTime.Now;
            // TryAdd leaves an existing entry for the same id in place, yet the passed item's
            // LastUpdated is still changed.
            Data.TryAdd(item.KitchenOrderId, item);
        }

        public static void AddOrUpdate(KitchenOrderData item)
        {
            PluginContext.Log.Info($"Adding/updating data for order {item.KitchenOrderId} {JsonConvert.SerializeObject(item)}");
            item.LastUpdated = DateTime.Now;
            // An existing entry is replaced by this item as a whole, not merged.
            Data.AddOrUpdate(item.KitchenOrderId, item, (_, __) => item);
        }

        public static void Save()
        {
            try
            {
                // The snapshot is serialized outside the lock, so only the file write is
                // serialized between concurrent callers.
                var json = JsonConvert.SerializeObject(Data.Values.ToArray());
                lock (_saveLock)
                {
                    File.WriteAllText(FilePath, json);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Failed to save ExternalDataStorage: {ex}");
            }
        }

        private static readonly ConcurrentDictionary<Guid, KitchenOrderData> Data;
        private static readonly object _saveLock = new object();

        private const string FileName = "externalData.json";
        /// <summary>
        /// Static field initializers run before the static constructor body, so FilePath is already
        /// set when loading starts.
        /// </summary>
        private static readonly string FilePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), FileName);
        internal static KitchenOrderData GetData(Guid OrderId)
        {
            // Returns null when no entry exists for the id.
            Data.TryGetValue(OrderId, out var orderData);
            return orderData;
        }
        internal static void RemoveOutdatedData()
        {
            // Local time is used, matching the LastUpdated stamps; at 10:00 the threshold is 10:00
            // the day before, so an entry last updated at 09:59 that day is removed.
            var threshold = DateTime.Now.AddDays(-1);
            foreach (var id in Data
                 .Where(kvp => kvp.Value.LastUpdated < threshold)
                 .Select(kvp => kvp.Key)
                 .ToList())
            {
                Data.TryRemove(id, out _);
            }
        }

        internal static void Remove(KitchenOrderData kitchenOrderData)
        {
            Data.TryRemove(kitchenOrderData.KitchenOrderId, out _);
        }

        internal static KitchenOrderData[] GetDataToRead()
        {
            return Data.Values.ToArray();
        }
    }
}
