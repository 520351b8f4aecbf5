using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Arrivals.Models;

namespace Brarovo.Front.Api.Arrivals.Services
{
	/// <summary>
	/// Pure merge logic for the order list shown on a KDS/Arrivals screen.
	///
	/// Arrivals receives individual places of an order from Arrivals Service as separate
	/// Front messages, but those places of the same order do not always arrive together.
	/// Re-reading the whole list from Arrivals Service would drop a just-cooked place still
	/// sitting in the outbox, and replacing the list wholesale loses the outbox rows of the
	/// other places, which makes the whole order "blink". So the screen list must be updated
	/// incrementally: replace only the orders that changed and keep everything else as is.
	/// </summary>
	internal static class ScreenOrderList
	{
		/// <summary>
		/// Removes orders whose ids belong to <paramref name="changedOrderIds"/> and appends <paramref name="updatedOrders"/>.
		/// </summary>
		internal static List<Order> MergeChangedOrders(
			IEnumerable<Order> screenOrders,
			ICollection<Guid> changedOrderIds,
			IEnumerable<Order> updatedOrders)
		{
			// Null screenOrders counts as empty, and null entries are dropped. Unchanged orders
			// keep their relative order, and updated orders move to the end. An updated order
			// whose id is missing from changedOrderIds ends up beside its old copy.
			var pool = (screenOrders ?? Enumerable.Empty<Order>())
			    .Where(o => o != null && !changedOrderIds.Contains(o.Id))
			    .ToList();
			pool.AddRange(updatedOrders);
			return pool;
		}

		/// <summary>
		/// Drops duplicate orders (same Id). Defensive: the screen list must never contain
		/// the same order twice, no matter where such duplicate comes from.
		/// Orders with Guid.Empty id are never treated as duplicates of each other.
		/// </summary>
		internal static List<Order> DeduplicateById(IEnumerable<Order> orders, string source)
		{
			var list = orders.ToList();
			var duplicateGroups = list
			    .Where(o => o.Id != Guid.Empty)
			    .GroupBy(o => o.Id)
			    .ToList();
			var duplicates = duplicateGroups.Where(g => g.Count() > 1).ToList();
			if (duplicates.Count > 0)
			{
				// Log which orders were duplicated and why (which places/statuses),
				// BEFORE removing them — this is what makes the cause visible.
				PluginContext.Log.Warn(
					$"[dedup] {source}: dropped duplicate entries for {duplicates.Count} keys: " +
					string.Join(", ", duplicates.Select(g => $"key={g.Key} x{g.Count()} " +
					    $"({string.Join("/", g.Select(o => $"#{o.Number} {o.KitchenStatus}"))})")));
			}
			// GroupBy keeps input order, so the earliest entry for each id is kept.
			var result = duplicateGroups.Select(g => g.First()).ToList();
			// Orders with an empty id are all kept and moved after every other order.
			result.AddRange(list.Where(o => o.Id == Guid.Empty));
			return result;
		}
	}
}
