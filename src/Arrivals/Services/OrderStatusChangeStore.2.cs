/*
 * Keeps a per-order history of status changes, each tagged with a status type and a UTC time, in
 * memory and mirrored to a JSON file in the plugin data directory. The constructor loads the file,
 * migrating the older one-record-per-order layout and filling blank status types, then drops
 * records older than a day. RecordStatusChange appends a record only when the status differs from
 * the last one of the same type, bumping its time so times rise strictly across the whole store,
 * and rewrites the file. Every public method takes the same lock, and Save is only called while it
 * is held.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.Arrivals.Services {
    /// <summary>Хранит историю смен статусов заказов с датой и ограничивает объем памяти retention-периодом.</summary>
    public class OrderStatusChangeStore {
        private readonly string filePath;
        private readonly object sync = new object();
        /// <summary>
        /// Fixed at one day; RemoveOutdated keeps only records whose time falls within this span
        /// before now.
        /// </summary>
        private readonly TimeSpan retention = TimeSpan.FromDays( 1 );
        /// <summary>
        /// Records appended by RecordStatusChange land in ascending time order within each list,
        /// which GetLastChangedAt relies on.
        /// </summary>
        private Dictionary< Guid, List< OrderStatusChangeRecord > > statusChanges = new Dictionary< Guid, List< OrderStatusChangeRecord > >();
        public OrderStatusChangeStore() {
            filePath = Path.Combine( PluginContext.Integration.GetDataStorageDirectoryPath(), "orderStatusChangeStorage.json" );
            Load();
        }

        public void RecordStatusChange( Guid orderId, string statusType, string status, DateTime changedAtUtc ) {
            // An empty order id or blank status is ignored silently; statusType may be null, and
            // null matches null in the ordinal comparisons below.
            if( orderId == Guid.Empty || string.IsNullOrWhiteSpace( status ) ) {
                return;
            }

            lock( sync ) {
                if( !statusChanges.TryGetValue( orderId, out List< OrderStatusChangeRecord > history ) ) {
                    history = new List< OrderStatusChangeRecord >();
                    statusChanges[ orderId ] = history;
                }
                // Deduplication is per status type: recording the same status twice under one type
                // stores one record, while the same status under another type is stored
                // separately.
                var latest = history.LastOrDefault( x => string.Equals( x.StatusType, statusType, StringComparison.Ordinal ) );
                if (latest != null && string.Equals(latest.Status, status, StringComparison.Ordinal)) {
                    return;
                }

                var resolvedChangedAtUtc = changedAtUtc;
                // Scans every record of every order. Example: if the newest stored time is
                // 12:00:00.0000000 and a change arrives stamped 11:59:58, it is saved as
                // 12:00:00.0000001; a change stamped 12:00:05 is kept as is.
                var latestOverall = statusChanges.Values.SelectMany(x => x).Select(x => x.ChangedAtUtc).DefaultIfEmpty(DateTime.MinValue).Max();
                if (resolvedChangedAtUtc <= latestOverall) {
                    resolvedChangedAtUtc = latestOverall.AddTicks(1);
                }

                history.Add(new OrderStatusChangeRecord {
                    StatusType = statusType,
                    Status = status,
                    ChangedAtUtc = resolvedChangedAtUtc
                });
                // The whole dictionary is rewritten to disk on every accepted change.
                Save();
            }
        }

        public DateTime? GetStatusChangedAt( Guid orderId, string statusType, string status ) {
            if( orderId == Guid.Empty || string.IsNullOrWhiteSpace( status ) ) {
                return null;
            }
            lock( sync ) {
                if( !statusChanges.TryGetValue( orderId, out List< OrderStatusChangeRecord > history ) ) {
                    return null;
                }
                // Walking backwards returns the latest time this order entered that status under
                // that type, not the first.
                for( int i = history.Count - 1; i >= 0; i-- ) {
                    if( string.Equals( history[ i ].Status, status, StringComparison.Ordinal ) &&
                        string.Equals( history[ i ].StatusType, statusType, StringComparison.Ordinal ) ) {
                        return history[ i ].ChangedAtUtc;
                    }
                }
                return null;
            }
        }

        public DateTime? GetLastChangedAt( Guid orderId ) {
            if( orderId == Guid.Empty ) {
                return null;
            }
            lock( sync ) {
                // The last record is the order's most recent change of any type, since each append
                // carries the largest time in the store.
                return statusChanges.TryGetValue( orderId, out List< OrderStatusChangeRecord > history ) && history.Count > 0
                    ? ( DateTime? )history[ history.Count - 1 ].ChangedAtUtc
                    : null;
            }
        }

        /// <summary>Удаляет записи и заказы старше одних суток; retention не задается администратором.</summary>
        public void RemoveOutdated() {
            lock( sync ) {
                var threshold = DateTime.UtcNow - retention;
                var changed = false;
                var emptyOrders = new List< Guid >();
                // Each list is filtered and refilled in place; orders left empty are collected and
                // removed only after this loop has finished enumerating.
                foreach( var kvp in statusChanges ) {
                    var filtered = kvp.Value.Where( x => x.ChangedAtUtc >= threshold ).ToList();
                    if( filtered.Count != kvp.Value.Count ) {
                        kvp.Value.Clear();
                        kvp.Value.AddRange( filtered );
                        changed = true;
                    }
                    // An order whose list was already empty is dropped too, but that alone does
                    // not set changed, so no save follows.
                    if( kvp.Value.Count == 0 ) {
                        emptyOrders.Add( kvp.Key );
                    }
                }
                foreach( var orderId in emptyOrders ) {
                    statusChanges.Remove( orderId );
                }
                if( changed ) {
                    Save();
                }
            }
        }

        private void Load() {
            lock( sync ) {
                try {
                    // A missing file is written from the current empty dictionary and the method
                    // returns, skipping the retention pass since there is nothing to prune.
                    if( !File.Exists( filePath ) ) {
                        Save();
                        return;
                    }
                    var contents = File.ReadAllText( filePath );
                    try {
                        // A JSON null yields an empty dictionary rather than null.
                        statusChanges = JsonConvert.DeserializeObject< Dictionary< Guid, List< OrderStatusChangeRecord > > >( contents ) ??
                                        new Dictionary< Guid, List< OrderStatusChangeRecord > >();
                    }
                    catch (JsonSerializationException) {
                        // Migration from legacy format where each order had exactly one record.
                        statusChanges = new Dictionary< Guid, List< OrderStatusChangeRecord > >();
                        // The older layout mapped each order to a single record object; each is
                        // wrapped in a one-item list. If this second parse also fails, the outer
                        // catch leaves an empty store, and an empty legacy map leaves the store
                        // empty without saving.
                        var legacyStatusChanges = JsonConvert.DeserializeObject< Dictionary< Guid, OrderStatusChangeRecord > >( contents );
                        if( legacyStatusChanges != null && legacyStatusChanges.Count > 0 ) {
                            statusChanges = legacyStatusChanges.ToDictionary(
                                x => x.Key,
                                x => new List< OrderStatusChangeRecord >( new[] { x.Value } ) );
                            PluginContext.Log.Info( $"OrderStatusChangeStore migrated {legacyStatusChanges.Count} records from legacy format." );
                            Save();
                        }
                    }
                    var changed = false;
                    foreach (var orderHistory in statusChanges.Values) {
                        foreach (var item in orderHistory) {
                            // Records with no status type are set to kitchenStatuses, and the file
                            // is rewritten once if any were changed.
                            if (string.IsNullOrWhiteSpace(item.StatusType)) {
                                item.StatusType = "kitchenStatuses";
                                changed = true;
                            }
                        }
                    }
                    if (changed) {
                        Save();
                    }
                }
                catch( Exception ex ) {
                    // Any read or parse failure leaves an empty store; the file itself stays as it
                    // is until the next successful save overwrites it.
                    statusChanges = new Dictionary< Guid, List< OrderStatusChangeRecord > >();
                    PluginContext.Log.Warn( "OrderStatusChangeStore load failed: " + ex.Message );
                }
                // Runs while still holding the lock; C# locks are reentrant, so the nested lock in
                // RemoveOutdated does not block.
                RemoveOutdated();
            }
        }

        /// <summary>
        /// Takes no lock itself and relies on callers holding sync. A write failure is only logged,
        /// so memory can be ahead of the file until a later save succeeds.
        /// </summary>
        private void Save() {
            try {
                var json = JsonConvert.SerializeObject( statusChanges );
                File.WriteAllText( filePath, json );
            }
            catch( Exception ex ) {
                PluginContext.Log.Error( $"OrderStatusChangeStore save failed: {ex}" );
            }
        }
    }
}
