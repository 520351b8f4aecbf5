/*
 * Decides, screen by screen, which areas and popups an order fits, using the stored screen
 * settings and the Element rule chain. Decide checks every area and then every popup with a fresh
 * rule context each, recording accepted uuids and passing rejections to the decision. Select
 * builds the full selection for one display, and the IsVisible methods ask whether any configured
 * screen shows an order.
 */
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Arrivals.Models;
using Brarovo.Front.Api.Arrivals.Services.OrderSelection.Rules;

namespace Brarovo.Front.Api.Arrivals.Services.OrderSelection
{
	/// <summary>
	/// Decides whether an order goes to a screen, what its statuses are there and why it was rejected.
	/// </summary>
	public sealed class ScreenOrderSelector
	{
		private readonly ScreenSettingsStore screenSettingsStore;

		public ScreenOrderSelector(ScreenSettingsStore screenSettingsStore)
		{
			this.screenSettingsStore = screenSettingsStore ?? throw new System.ArgumentNullException(nameof(screenSettingsStore));
		}

		public DisplaySelection Select(string displayId, IEnumerable<Order> orders)
		{
			ScreenSettingsRequest display = screenSettingsStore.Get(displayId);
			// Null when the store has no settings for this display id.
			return display == null ? null : DisplaySelection.Build(display, orders);
		}

		public bool IsVisibleForAnyScreen(Order order, out List<KeyValuePair<string, OrderRejection>> rejections)
		{
			return IsVisibleForAnyScreen(order, order?.KitchenStatus, order?.BalancerStatus, out rejections);
		}

		public bool IsVisibleForAnyScreen(Order order)
		{
			return IsVisibleForAnyScreen(order, out _);
		}

		public bool IsVisibleWithoutKitchenOrder(Order order)
		{
			// Passes null kitchen and balancer statuses instead of the order's own.
			return IsVisibleForAnyScreen(order, null, null, out _);
		}

		internal static OrderDecision Decide(ScreenSettingsRequest display, Order order, string kitchenStatus, string balancerStatus)
		{
			var decision = new OrderDecision();
			CheckElements(display, display.Areas, order, kitchenStatus, balancerStatus, decision, decision.Areas);
			CheckElements(display, display.Popups, order, kitchenStatus, balancerStatus, decision, decision.Popups);
			return decision;
		}

		private bool IsVisibleForAnyScreen(Order order, string kitchenStatus, string balancerStatus, out List<KeyValuePair<string, OrderRejection>> rejections)
		{
			rejections = new List<KeyValuePair<string, OrderRejection>>();
			if (order == null) return false;

			List<ScreenSettingsRequest> displays = screenSettingsStore.GetAll();
			// With no screens configured, every non-null order counts as visible.
			if (displays.Count == 0) return true;

			foreach (ScreenSettingsRequest display in displays)
			{
				OrderDecision decision = Decide(display, order, kitchenStatus, balancerStatus);
				if (decision.IsShown) return true;
				// Rejections are collected only from screens checked before the first one that
				// shows the order, so on a true result the list may be partial.
				rejections.Add(new KeyValuePair<string, OrderRejection>(display.DisplayId, decision.Rejection));
			}
			return false;
		}

		private static void CheckElements(ScreenSettingsRequest display, List<ElementFilter> elements, Order order, string kitchenStatus, string balancerStatus, OrderDecision decision, List<string> accepted)
		{
			foreach (ElementFilter element in elements ?? Enumerable.Empty<ElementFilter>())
			{
				// Elements without a uuid are skipped, and a uuid that was already accepted is not
				// checked again.
				if (string.IsNullOrEmpty(element?.Uuid) || accepted.Contains(element.Uuid)) continue;

				var context = new OrderRuleContext(display, element, kitchenStatus, balancerStatus);
				OrderRejection rejection = OrderRuleChains.Element.Check(context, order);
				if (rejection == null) accepted.Add(element.Uuid);
				else decision.AddRejection(rejection);
			}
		}
	}
}
