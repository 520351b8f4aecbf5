/*
 * Holds what element rules read while judging one order against one area or popup.
 */
using Brarovo.Front.Api.Arrivals.Models;

namespace Brarovo.Front.Api.Arrivals.Services.OrderSelection
{
	/// <summary>
	/// What a rule sees while it decides. The context is created per element.
	/// </summary>
	sealed class OrderRuleContext
	{
		public OrderRuleContext(ScreenSettingsRequest display, ElementFilter element, string kitchenStatus, string balancerStatus)
		{
			Display = display;
			Element = element;
			KitchenStatus = kitchenStatus;
			BalancerStatus = balancerStatus;
		}

		public ScreenSettingsRequest Display { get; }

		public ElementFilter Element { get; }

		public string KitchenStatus { get; }

		public string BalancerStatus { get; }

		/// <summary>
		/// The only settable member; since each element gets a new context, a value set here does
		/// not carry over to the next element.
		/// </summary>
		public string MatchedStatus { get; set; }
	}
}
