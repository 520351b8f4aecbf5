/*
 * Records, per screen, when each order key was first seen, and persists that map as JSON in the
 * plugin's data-storage directory. The constructor loads the file, or creates it if it is absent.
 * Each UpdateVisibleOrders call then reconciles one screen's snapshot of visible keys with the
 * stored state, prunes entries older than a day across all screens, and writes the whole map back.
 * Every read and write of the map, including each Save, happens under the sync lock. Callers
 * receive a copy of the screen's map, so later updates do not change what they hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Arrivals.Services {
    public class OrderAppearanceStore {
        private readonly string filePath;
        private readonly object sync = new object();
        /// <summary>
        /// RemoveOutdated drops any entry whose first-seen time is more than this span before the
        /// current call.
        /// </summary>
        private readonly TimeSpan retention = TimeSpan.FromDays(1);

        // screenId -> orderKey -> firstSeenAtUtc
        private Dictionary<string, Dictionary<string, DateTime>> firstSeenByScreen = new Dictionary<string, Dictionary<string, DateTime>>(StringComparer.Ordinal);

        /// <summary>
        /// Load runs during construction, so a new instance starts from the persisted state rather
        /// than empty.
        /// </summary>
        public OrderAppearanceStore() {
            filePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "orderAppearanceStorage.json");
            Load();
        }

        /// <summary>
        /// A blank screenId returns an empty map and leaves the state untouched. Otherwise, new
        /// keys are added with fresh timestamps, keys missing from the snapshot are removed, and a
        /// copy of the screen's map is returned.
        /// </summary>
        public Dictionary<string, DateTime> UpdateVisibleOrders(string screenId, IEnumerable<string> visibleOrderKeys) {
            if (string.IsNullOrWhiteSpace(screenId)) {
                return new Dictionary<string, DateTime>();
            }

            var normalizedScreenId = screenId.Trim();
            var visibleKeysList = new List<string>();
            var uniqueKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var key in visibleOrderKeys ?? Enumerable.Empty<string>()) {
                if (string.IsNullOrWhiteSpace(key)) {
                    continue;
                }
                var normalized = key.Trim();
                // HashSet.Add returns false for a repeat, so " A" and "A" count once and the list
                // keeps the order of first occurrence.
                if (!uniqueKeys.Add(normalized)) {
                    continue;
                }
                visibleKeysList.Add(normalized);
            }

            lock (sync) {
                if (!firstSeenByScreen.TryGetValue(normalizedScreenId, out var screenState)) {
                    screenState = new Dictionary<string, DateTime>(StringComparer.Ordinal);
                    firstSeenByScreen[normalizedScreenId] = screenState;
                }

                PluginContext.Log.Info($"[order-appearance] UpdateVisibleOrders screen='{normalizedScreenId}', incomingCount={visibleKeysList.Count}, existingCount={screenState.Count}, incomingPreview=[{FormatKeyPreview(visibleKeysList)}]");

                var nowUtc = DateTime.UtcNow;
                // Guard against transient empty snapshots from KDS sync:
                // do not clear stored first-seen timestamps when current visible keys are empty.
                if (visibleKeysList.Count == 0) {
                    // Only age-based pruning runs here. A screen whose first snapshot is empty
                    // gets an empty state, which RemoveOutdated then drops because it removes
                    // every screen with no entries.
                    var countBefore = screenState.Count;
                    RemoveOutdated(nowUtc - retention);
                    Save();
                    PluginContext.Log.Warn($"[order-appearance] Empty visible snapshot ignored for screen='{normalizedScreenId}'. beforeRetention={countBefore}, returnedCount={screenState.Count}");
                    return screenState.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
                }

                // Determine the max timestamp currently in state to ensure new keys get strictly increasing timestamps
                var currentTimestamp = nowUtc;
                var addedKeys = new List<string>();
                if (screenState.Count > 0) {
                    // Example: if the latest stored time is T and now is T or earlier, new keys
                    // get T+1 tick, T+2 ticks and so on in snapshot order. New keys therefore
                    // always sort after the existing ones.
                    var maxExisting = screenState.Values.Max();
                    if (currentTimestamp <= maxExisting) {
                        currentTimestamp = maxExisting.AddTicks(1);
                    }
                }

                foreach (var key in visibleKeysList) {
                    if (!screenState.ContainsKey(key)) {
                        screenState[key] = currentTimestamp;
                        addedKeys.Add(key);
                        currentTimestamp = currentTimestamp.AddTicks(1);
                    }
                }

                // Any stored key absent from this snapshot is forgotten, so an order that vanishes
                // and later reappears gets a new first-seen time.
                var removedKeys = screenState.Keys.Where(existing => !uniqueKeys.Contains(existing)).ToList();
                foreach (var removed in removedKeys) {
                    screenState.Remove(removed);
                }

                // Cleanup empty screen states.
                if (screenState.Count == 0) {
                    firstSeenByScreen.Remove(normalizedScreenId);
                }

                // Pruning covers every screen and can also remove keys that are visible now but
                // were first seen more than a day ago; such a key is added again with a new time
                // on the next call.
                RemoveOutdated(nowUtc - retention);
                Save();

                PluginContext.Log.Info($"[order-appearance] Applied snapshot screen='{normalizedScreenId}', added={addedKeys.Count}, removed={removedKeys.Count}, result={screenState.Count}, addedPreview=[{FormatKeyPreview(addedKeys)}], removedPreview=[{FormatKeyPreview(removedKeys)}]");

                return screenState.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// Keys and empty screens are collected into lists first because a Dictionary cannot be
        /// modified while it is being enumerated. Inner dictionaries can be changed here because
        /// only the outer one is being iterated.
        /// </summary>
        private void RemoveOutdated(DateTime thresholdUtc) {
            var screensToDelete = new List<string>();

            foreach (var screenPair in firstSeenByScreen) {
                var keysToRemove = screenPair.Value
                    .Where(x => x.Value < thresholdUtc)
                    .Select(x => x.Key)
                    .ToList();

                foreach (var key in keysToRemove) {
                    screenPair.Value.Remove(key);
                }

                if (screenPair.Value.Count == 0) {
                    screensToDelete.Add(screenPair.Key);
                }
            }

            foreach (var screen in screensToDelete) {
                firstSeenByScreen.Remove(screen);
            }
        }

        /// <summary>
        /// A missing file gives an empty map, which is written out at once. An unreadable or
        /// malformed file gives an empty map and a warning, and the file stays as it is until the
        /// next Save overwrites it.
        /// </summary>
        private void Load() {
            lock (sync) {
                try {
                    if (!File.Exists(filePath)) {
                        firstSeenByScreen = new Dictionary<string, Dictionary<string, DateTime>>(StringComparer.Ordinal);
                        Save();
                        return;
                    }

                    var json = File.ReadAllText(filePath);
                    var loaded = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, DateTime>>>(json);
                    firstSeenByScreen = loaded ?? new Dictionary<string, Dictionary<string, DateTime>>(StringComparer.Ordinal);
                }
                catch (Exception e) {
                    firstSeenByScreen = new Dictionary<string, Dictionary<string, DateTime>>(StringComparer.Ordinal);
                    PluginContext.Log.Warn("OrderAppearanceStore load failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Overwrites the file with the whole map. Errors are logged and swallowed, so the
        /// in-memory state stays updated even when the write fails.
        /// </summary>
        private void Save() {
            try {
                var json = JsonConvert.SerializeObject(firstSeenByScreen);
                File.WriteAllText(filePath, json);
            }
            catch (Exception e) {
                PluginContext.Log.Error($"OrderAppearanceStore save failed: {e}");
            }
        }

        /// <summary>
        /// Example: ten non-blank keys with limit 8 give the first eight joined by ", " followed by
        /// ", ...". Blank keys are dropped before counting.
        /// </summary>
        private static string FormatKeyPreview(IEnumerable<string> keys, int limit = 8) {
            var keyList = (keys ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();
            if (keyList.Count == 0) {
                return string.Empty;
            }

            var preview = string.Join(", ", keyList.Take(limit));
            return keyList.Count <= limit ? preview : preview + ", ...";
        }
    }
}
