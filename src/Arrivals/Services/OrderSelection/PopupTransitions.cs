/*
 * Works out which orders each popup should receive after a change, by comparing popup contents
 * before and after and keeping a set of display|popup|order keys already sent. Find first drops
 * keys for orders no longer in any popup, then, among the changed order ids, reports orders that
 * are new to a popup and not yet sent to it. Calls are serialized by a lock because the sent set
 * is shared between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Arrivals.Models;

namespace Brarovo.Front.Api.Arrivals.Services.OrderSelection
{
	/// <summary>
	/// Popup only gets an order when it becomes visible. Being shown already is not a transition.
	/// </summary>
	public sealed class PopupTransitions
	{
		private readonly object sync = new object();
		private readonly HashSet<string> sent = new HashSet<string>();

		/// <summary>Orders that are shown now and were not shown in <paramref name="before"/>, once per order.</summary>
		public List<PopupNotification> Find(IReadOnlyDictionary<string, DisplaySelection> before, IReadOnlyDictionary<string, DisplaySelection> after, HashSet<Guid> changedOrderIds)
		{
			lock (sync)
			{
				// Runs before the early return so that markers are dropped even when no order
				// changed.
				Forget(after);

				var notifications = new List<PopupNotification>();
				if (changedOrderIds == null || changedOrderIds.Count == 0) return notifications;

				foreach (KeyValuePair<string, DisplaySelection> display in after)
				{
					DisplaySelection previous;
					before.TryGetValue(display.Key, out previous);
					foreach (KeyValuePair<string, List<Order>> popup in display.Value.Popups)
					{
						notifications.AddRange(FindForPopup(display.Key, popup.Key, popup.Value, previous, changedOrderIds));
					}
				}
				return notifications;
			}
		}

		private IEnumerable<PopupNotification> FindForPopup(string displayId, string popupUuid, List<Order> candidates, DisplaySelection previous, HashSet<Guid> changedOrderIds)
		{
			List<Order> previousPopup;
			HashSet<Guid> wasCandidate = previous != null && previous.Popups.TryGetValue(popupUuid, out previousPopup)
				? new HashSet<Guid>(previousPopup.Select(order => order.Id))
				: new HashSet<Guid>();

			// Orders with an empty Id, orders outside the changed set and orders already in this
			// popup before are skipped; sent.Add returns false for a known key, so an order is not
			// sent twice while it stays in the popup, and ToList runs these filters while the lock
			// is still held.
			return candidates
				.Where(order => order.Id != Guid.Empty && changedOrderIds.Contains(order.Id) && !wasCandidate.Contains(order.Id))
				.Where(order => sent.Add(Key(displayId, popupUuid, order.Id)))
				.Select(order => new PopupNotification { DisplayId = displayId, PopupUuid = popupUuid, Order = order })
				.ToList();
		}

		/// <summary>Drops markers for orders that left the popup, so an order that comes back later is sent again.</summary>
		private void Forget(IReadOnlyDictionary<string, DisplaySelection> after)
		{
			var fitting = new HashSet<string>(after.SelectMany(display => display.Value.Popups.SelectMany(popup => popup.Value.Select(order => Key(display.Key, popup.Key, order.Id)))));
			sent.RemoveWhere(key => !fitting.Contains(key));
		}

		private static string Key(string displayId, string popupUuid, Guid orderId)
		{
			return displayId + "|" + popupUuid + "|" + orderId;
		}
	}
}
