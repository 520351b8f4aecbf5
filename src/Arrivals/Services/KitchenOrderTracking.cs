/*
 * Records, per screen, the time each visible order key first appeared, so callers can order keys
 * by arrival. UpdateVisibleOrders takes a full snapshot of the keys now visible on a screen. It
 * adds new keys with a time from OrderStatusChangeStore or the current time, drops keys that are
 * no longer visible, and purges entries older than one day. All state is one nested map, guarded
 * by a single lock. The map is rewritten to a JSON file in the plugin data directory after each
 * update and is read back by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Arrivals.Settings;
using Newtonsoft.Json;
using Brarovo.Front.Api.Arrivals.Models;
using System.Linq;

namespace Brarovo.Front.Api.Arrivals.Services
{
    internal class KitchenOrderData
    {
        public Guid KitchenOrderId { get; set; }
        public int State { get; set; }
        public bool Deleted { get; set; }

        public bool Clear { get; set; }

        public DateTime? LastUpdated { get; set; }
        public Guid? BaseOrderId { get; set; }

        public List<KitchenOrderQueueData> Queues { get; set; }

        public KitchenOrderQueueData Queue { get; set; }
    }

	public class OrderAppearanceStore
	{
		private readonly string filePath;
		private readonly object sync = new object();
		private readonly OrderStatusChangeStore statusChangeStore;
		private readonly AppSettings appSettings;
		private readonly TimeSpan retention = TimeSpan.FromDays(1);
		/// <summary>
		/// Maps screen id to order key to the UTC time that key first appeared; guarded by sync and
		/// saved whole by Save.
		/// </summary>
		private Dictionary<string, Dictionary<string, DateTime>> firstSeenByScreen = new Dictionary<string, Dictionary<string, DateTime>>(StringComparer.Ordinal);

		public OrderAppearanceStore(OrderStatusChangeStore statusChangeStore, AppSettings appSettings)
		{
			this.statusChangeStore = statusChangeStore ?? throw new ArgumentNullException(nameof(statusChangeStore));
			this.appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
			// The file is read during construction, so the plugin integration must already be
			// available; a missing file is created empty.
			this.filePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "orderAppearanceStorage.json");
			this.Load();
		}

		public Dictionary<string, DateTime> UpdateVisibleOrders(string screenId, IEnumerable<string> visibleOrderKeys)
		{
			return this.UpdateVisibleOrders(screenId, visibleOrderKeys, out _, out _);
		}

		/// <summary>
		/// Returns a copy, so callers can't change stored state; added and removed count this call
		/// only and stay zero for a blank screen id or an empty snapshot.
		/// </summary>
		public Dictionary<string, DateTime> UpdateVisibleOrders(string screenId, IEnumerable<string> visibleOrderKeys, out int added, out int removed)
		{
			added = 0;
			removed = 0;

			if (string.IsNullOrWhiteSpace(screenId))
			{
				return new Dictionary<string, DateTime>();
			}

			// Keys are trimmed and deduplicated in first-seen order, e.g. [' a', 'a', '', 'b']
			// becomes [a, b]; that order decides which new key gets the earlier shared tick.
			var normalizedScreenId = screenId.Trim();
			var incomingKeys = new List<string>();
			var uniqueKeys = new HashSet<string>(StringComparer.Ordinal);

			foreach (var key in visibleOrderKeys ?? Enumerable.Empty<string>())
			{
				if (string.IsNullOrWhiteSpace(key))
				{
					continue;
				}

				var normalizedKey = key.Trim();
				if (uniqueKeys.Add(normalizedKey))
				{
					incomingKeys.Add(normalizedKey);
				}
			}

			lock (this.sync)
			{
				if (!this.firstSeenByScreen.TryGetValue(normalizedScreenId, out var existing))
				{
					existing = new Dictionary<string, DateTime>(StringComparer.Ordinal);
					this.firstSeenByScreen[normalizedScreenId] = existing;
				}

				if (this.appSettings.LogDebug)
				{
					PluginContext.Log.Info(
						$"[order-appearance] UpdateVisibleOrders screen='{normalizedScreenId}', incomingCount={incomingKeys.Count}, " +
						$"existingCount={existing.Count}, incomingPreview=[{FormatKeyPreview(incomingKeys)}]");
				}

				var nowUtc = DateTime.UtcNow;

				if (incomingKeys.Count == 0)
				{
					// Do not wipe screen state on transient visible-list snapshots.
					var beforeCount = existing.Count;
					RemoveOutdated(nowUtc - retention);
					Save();

					if (existing.Count < beforeCount)
					{
						PluginContext.Log.Warn(
							$"[order-appearance] Empty visible snapshot ignored for screen='{normalizedScreenId}'. " +
							$"beforeRetention={beforeCount}, returnedCount={existing.Count}");
					}

					return existing.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
				}

				// New keys take the kitchen status change time when known; otherwise a shared
				// time, advanced by one tick per key, keeps the board order deterministic.
				var sharedTimestampUtc = nowUtc;
				var addedKeys = new List<string>();
				foreach (var key in incomingKeys)
				{
					if (existing.ContainsKey(key))
					{
						continue;
					}

					var parsedKey = ParseTrackingKey(key);
					var orderId = parsedKey.OrderId;
					var kitchenId = parsedKey.KitchenId;
					var orderRowId = parsedKey.OrderRowId;

					// A key with a row part asks for that row's status change time, and a key with
					// only an order id asks for the order's last change. Keys without a parseable
					// id use the shared time.
					DateTime? timestampFromKitchen = null;
					if (orderId != Guid.Empty)
					{
						timestampFromKitchen = !string.IsNullOrEmpty(orderRowId)
							? this.statusChangeStore.GetStatusChangedAt(orderId, kitchenId, orderRowId)
							: this.statusChangeStore.GetLastChangedAt(orderId);
					}

					var timestamp = timestampFromKitchen ?? sharedTimestampUtc;
					// Example: three keys with no kitchen time get now, now+1 tick and now+2
					// ticks; a key that has a kitchen time does not advance the shared time.
					if (!timestampFromKitchen.HasValue)
					{
						sharedTimestampUtc = sharedTimestampUtc.AddTicks(1);
					}

					existing[key] = timestamp;
					addedKeys.Add(key);
				}

				// Any stored key missing from the snapshot is dropped, so a key that leaves and
				// later returns gets a new timestamp.
				var removedKeys = existing.Keys.Where(existingKey => !uniqueKeys.Contains(existingKey)).ToList();
				foreach (var removedKey in removedKeys)
				{
					existing.Remove(removedKey);
				}

				if (existing.Count == 0)
				{
					this.firstSeenByScreen.Remove(normalizedScreenId);
				}

				// Expiry covers every screen, not just this one. A new key whose kitchen time is
				// over a day old is removed here but still counted in added.
				RemoveOutdated(nowUtc - retention);
				Save();

				if (this.appSettings.LogDebug)
				{
					PluginContext.Log.Info(
						$"[order-appearance] Applied snapshot screen='{normalizedScreenId}', added={addedKeys.Count}, removed={removedKeys.Count}, " +
						$"result={existing.Count}, addedPreview=[{FormatKeyPreview(addedKeys)}], removedPreview=[{FormatKeyPreview(removedKeys)}]");
				}

				added = addedKeys.Count;
				removed = removedKeys.Count;
				return existing.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
			}
		}

		/// <summary>
		/// Collects keys before removing them because a dictionary can't change while it is
		/// enumerated; screens left empty are removed too. Callers hold sync.
		/// </summary>
		private void RemoveOutdated(DateTime thresholdUtc)
		{
			var screensToRemove = new List<string>();
			foreach (var screenPair in this.firstSeenByScreen)
			{
				var outdated = screenPair.Value.Where(x => x.Value < thresholdUtc).Select(x => x.Key).ToList();
				foreach (var key in outdated)
				{
					screenPair.Value.Remove(key);
				}

				if (screenPair.Value.Count == 0)
				{
					screensToRemove.Add(screenPair.Key);
				}
			}

			foreach (var screenId in screensToRemove)
			{
				this.firstSeenByScreen.Remove(screenId);
			}
		}

		/// <summary>
		/// A read or parse error, or a file holding JSON null, leaves an empty map instead of
		/// failing construction.
		/// </summary>
		private void Load()
		{
			lock (this.sync)
			{
				try
				{
					if (!File.Exists(this.filePath))
					{
						this.firstSeenByScreen = new Dictionary<string, Dictionary<string, DateTime>>(StringComparer.Ordinal);
						this.Save();
						return;
					}

					string json = File.ReadAllText(this.filePath);
					var storage = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, DateTime>>>(json);

					this.firstSeenByScreen = storage ?? new Dictionary<string, Dictionary<string, DateTime>>(StringComparer.Ordinal);
				}
				catch (Exception ex)
				{
					this.firstSeenByScreen = new Dictionary<string, Dictionary<string, DateTime>>(StringComparer.Ordinal);
					PluginContext.Log.Warn("OrderAppearanceStore load failed: " + ex.Message);
				}
			}
		}

		private void Save()
		{
			try
			{
				string json = JsonConvert.SerializeObject(this.firstSeenByScreen);

				File.WriteAllText(this.filePath, json);
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error($"OrderAppearanceStore save failed: {ex}");
			}
		}

		/// <summary>
		/// Joins up to limit non-blank keys with commas, adding ', ...' when there are more; ten
		/// keys give the first eight, then ', ...'.
		/// </summary>
		private static string FormatKeyPreview(IEnumerable<string> keys, int limit = 8)
		{
			var normalized = (keys ?? Enumerable.Empty<string>())
				.Where(x => !string.IsNullOrWhiteSpace(x))
				.ToList();

			if (normalized.Count == 0)
			{
				return string.Empty;
			}

			var preview = string.Join(", ", normalized.Take(limit));
			return normalized.Count > limit ? preview + ", ..." : preview;
		}

		/// <summary>
		/// Reads 'id:&lt;guid&gt;', optionally followed by '|&lt;kitchen&gt;:&lt;row&gt;'. A suffix
		/// without a colon sets neither part. A key without the 'id:' prefix or with a bad guid
		/// gives Guid.Empty.
		/// </summary>
		private static (Guid OrderId, string KitchenId, string OrderRowId) ParseTrackingKey(string key)
		{
			var orderId = Guid.Empty;
			string kitchenId = null;
			string orderRowId = null;
			var rest = key;
			var pipeIdx = key.IndexOf('|');
			if (pipeIdx >= 0)
			{
				rest = key.Substring(0, pipeIdx);
				var suffix = key.Substring(pipeIdx + 1);
				var colonIdx = suffix.IndexOf(':');
				if (colonIdx >= 0)
				{
					kitchenId = suffix.Substring(0, colonIdx);
					orderRowId = suffix.Substring(colonIdx + 1);
				}
			}

			if (rest.StartsWith("id:", StringComparison.Ordinal))
			{
				Guid.TryParse(rest.Substring(3), out orderId);
			}

			return (orderId, kitchenId, orderRowId);
		}
	}
}
