using Brarovo.Front.Api.Arrivals.Models;

namespace Brarovo.Front.Api.Arrivals.Services.OrderSelection
{
	/// <summary>An order that has just come to fit a popup of a display.</summary>
	public sealed class PopupNotification
	{
		public string DisplayId { get; set; }

		public string PopupUuid { get; set; }

		public Order Order { get; set; }
	}
}
