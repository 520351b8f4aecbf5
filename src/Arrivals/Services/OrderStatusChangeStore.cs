/*
 * Keeps a per-order history of status changes, grouped by a status type, and persists it as one
 * JSON file in the plugin's data storage directory. Every public member runs under one lock, and
 * each change rewrites the whole file. Load runs once from the constructor, converts older file
 * shapes, and then drops records older than a day. Timestamps are forced to increase strictly
 * across all orders, so the last record of an order is also its latest time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Arrivals.Services.OrderSelection;

namespace Brarovo.Front.Api.Arrivals.Services
{
    public class OrderStatusChangeRecord
    {
        public string StatusType { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Stored as given or bumped forward by RecordStatusChange so that no two records share a
        /// time.
        /// </summary>
        public DateTime ChangedAtUtc { get; set; }
    }

    public class OrderStatusChangeStore
    {
        private readonly string filePath;
        private readonly object sync = new object();
        /// <summary>
        /// Records whose ChangedAtUtc is older than one day before the current time are pruned by
        /// RemoveOutdated.
        /// </summary>
        private readonly TimeSpan retention = TimeSpan.FromDays(1);

        /// <summary>
        /// Each list is kept in insertion order, with the newest record last; Load replaces the
        /// whole dictionary.
        /// </summary>
        private Dictionary<Guid, List<OrderStatusChangeRecord>> statusChanges = new Dictionary<Guid, List<OrderStatusChangeRecord>>();

        public OrderStatusChangeStore()
        {
            // The file is read synchronously while the object is constructed, and Load creates the
            // file if it is absent.
            filePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "orderStatusChangeStorage.json");
            Load();
        }

        public void RecordStatusChange(Guid orderId, string statusType, string status, DateTime changedAtUtc)
        {
            // An empty id or a blank status is ignored; a null statusType is accepted and matched
            // ordinally like any other value.
            if (orderId == Guid.Empty || string.IsNullOrWhiteSpace(status))
                return;

            lock (sync)
            {
                if (!statusChanges.TryGetValue(orderId, out var history))
                {
                    history = new List<OrderStatusChangeRecord>();
                    statusChanges[orderId] = history;
                }

                // Only the last record of the same type is compared, so a change from A to B and
                // back to A stores three records, while A followed by A stores one.
                var lastOfType = history.LastOrDefault(x => string.Equals(x.StatusType, statusType, StringComparison.Ordinal));
                if (lastOfType != null && string.Equals(lastOfType.Status, status, StringComparison.Ordinal))
                    return;

                var timestamp = changedAtUtc;
                // The maximum is taken over every order's records. Example: if the latest stored
                // time is 12:00:00 and changedAtUtc is 11:59:00, the new record is stored at
                // 12:00:00 plus one tick.
                var maxExisting = statusChanges.Values
                    .SelectMany(x => x)
                    .Select(x => x.ChangedAtUtc)
                    .DefaultIfEmpty(DateTime.MinValue)
                    .Max();

                if (timestamp <= maxExisting)
                    timestamp = maxExisting.AddTicks(1);

                history.Add(new OrderStatusChangeRecord
                {
                    StatusType = statusType,
                    Status = status,
                    ChangedAtUtc = timestamp
                });

                // The file is written only when a record was actually added.
                Save();
            }
        }

        public DateTime? GetStatusChangedAt(Guid orderId, string statusType, string status)
        {
            if (orderId == Guid.Empty || string.IsNullOrWhiteSpace(status))
                return null;

            lock (sync)
            {
                if (!statusChanges.TryGetValue(orderId, out var history))
                    return null;

                // The history is scanned from the end, so the most recent matching record is
                // returned.
                for (int i = history.Count - 1; i >= 0; i--)
                {
                    if (string.Equals(history[i].Status, status, StringComparison.Ordinal) &&
                        string.Equals(history[i].StatusType, statusType, StringComparison.Ordinal))
                        return history[i].ChangedAtUtc;
                }
                return null;
            }
        }

        public DateTime? GetLastChangedAt(Guid orderId)
        {
            if (orderId == Guid.Empty)
                return null;

            lock (sync)
            {
                // The last record of any type is returned; because stored times increase, this is
                // the latest change for the order.
                if (statusChanges.TryGetValue(orderId, out var history) && history.Count > 0)
                    return history[history.Count - 1].ChangedAtUtc;
                return null;
            }
        }

        public bool Remove(Guid orderId)
        {
            if (orderId == Guid.Empty)
                return false;

            lock (sync)
            {
                if (!statusChanges.Remove(orderId))
                    return false;

                Save();
                return true;
            }
        }

        /// <summary>
        /// Returns the number of orders removed, not the number of records.
        /// </summary>
        public int RemoveOutdated()
        {
            lock (sync)
            {
                // A record exactly at the threshold is kept.
                var threshold = DateTime.UtcNow - retention;
                var modified = false;
                var toRemove = new List<Guid>();

                foreach (var entry in statusChanges)
                {
                    var filtered = entry.Value.Where(x => x.ChangedAtUtc >= threshold).ToList();
                    if (filtered.Count != entry.Value.Count)
                    {
                        // The lists are changed in place and keys are removed only after the loop,
                        // because the dictionary cannot be modified while it is being enumerated.
                        entry.Value.Clear();
                        entry.Value.AddRange(filtered);
                        modified = true;
                    }
                    // Orders whose lists were already empty are removed too, but on their own they
                    // do not cause a save.
                    if (entry.Value.Count == 0)
                        toRemove.Add(entry.Key);
                }

                foreach (var orderId in toRemove)
                    statusChanges.Remove(orderId);

                if (modified)
                    Save();

                return toRemove.Count;
            }
        }

        private void Load()
        {
            lock (sync)
            {
                try
                {
                    if (!File.Exists(filePath))
                    {
                        // A missing file is created with the current, empty contents.
                        Save();
                        return;
                    }

                    var json = File.ReadAllText(filePath);

                    try
                    {
                        // A file holding JSON null loads as an empty store.
                        statusChanges = JsonConvert.DeserializeObject<Dictionary<Guid, List<OrderStatusChangeRecord>>>(json)
                                         ?? new Dictionary<Guid, List<OrderStatusChangeRecord>>();
                    }
                    catch (JsonSerializationException)
                    {
                        // backward compatibility: flat Dictionary<Guid, OrderStatusChangeRecord>
                        statusChanges = new Dictionary<Guid, List<OrderStatusChangeRecord>>();
                        // The older format held one record per order. If this parse also fails,
                        // the outer catch starts the store empty.
                        var legacy = JsonConvert.DeserializeObject<Dictionary<Guid, OrderStatusChangeRecord>>(json);
                        if (legacy != null && legacy.Count > 0)
                        {
                            statusChanges = legacy.ToDictionary(
                                x => x.Key,
                                x => new List<OrderStatusChangeRecord> { x.Value });
                            PluginContext.Log.Info($"OrderStatusChangeStore migrated {legacy.Count} records from legacy format.");
                            Save();
                        }
                    }

                    // backward compatibility: old records had no StatusType
                    var modified = false;
                    foreach (var records in statusChanges.Values)
                    {
                        foreach (var record in records)
                        {
                            if (string.IsNullOrWhiteSpace(record.StatusType))
                            {
                                // Records without a type are assigned
                                // AreaStatusSelection.KitchenStatuses and saved again.
                                record.StatusType = AreaStatusSelection.KitchenStatuses;
                                modified = true;
                            }
                        }
                    }
                    if (modified)
                        Save();
                }
                catch (Exception ex)
                {
                    // Any load failure starts with an empty store, and the file is overwritten at
                    // the next save.
                    statusChanges = new Dictionary<Guid, List<OrderStatusChangeRecord>>();
                    PluginContext.Log.Warn("OrderStatusChangeStore load failed: " + ex.Message);
                }

                // Runs on every path, including a missing file or a failed load. It takes sync
                // again, which does not deadlock because Monitor locks can be re-entered by the
                // same thread.
                RemoveOutdated();
            }
        }

        private void Save()
        {
            // Every caller holds sync. A failed write is logged and the in-memory data is kept, so
            // the file can lag behind memory until the next successful save.
            try
            {
                var json = JsonConvert.SerializeObject(statusChanges);
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"OrderStatusChangeStore save failed: {ex}");
            }
        }
    }
}
