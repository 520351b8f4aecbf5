/*
 * Builds the short text pieces that log lines use to name an order and show its statuses.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Arrivals.Models;

namespace Brarovo.Front.Api.Arrivals.Services.OrderSelection
{
	static class OrderLogText
	{
		public static string Prefix(Order order)
		{
			return string.Format("#{0} id={1}", order.Number, LogText.ShortId(order.Id));
		}

		public static string Key(Order order)
		{
			// A real Id is written as 32 hex digits without hyphens; an order without one falls
			// back to its number, as "#42".
			if (order.Id != Guid.Empty) return order.Id.ToString("N");
			return "#" + order.Number;
		}

		public static string KitchenStatus(Order order)
		{
			if (!string.IsNullOrEmpty(order.KitchenStatusDisplay)) return order.KitchenStatusDisplay;
			return order.KitchenStatus;
		}

		public static string Statuses(Order order)
		{
			var statuses = new List<string> { "kitchen=" + LogText.Value(KitchenStatus(order)) };
			if (!string.IsNullOrEmpty(order.DeliveryStatus)) statuses.Add("delivery=" + order.DeliveryStatus);
			if (!string.IsNullOrEmpty(order.BalancerStatus)) statuses.Add("balancer=" + order.BalancerStatus);
			// The kitchen entry is always present; delivery and balancer are added only when
			// non-empty, joined by single spaces.
			return string.Join(" ", statuses);
		}
	}
}
