using System.Collections.Generic;

namespace Brarovo.Front.Api.Arrivals.Models
{
    public class ScreenSettingsRequest
    {
        public string ScreenId { get; set; }
        /// <summary>
        /// Lists start empty, so a request without filters never carries null lists unless a
        /// deserializer assigns null.
        /// </summary>
        public List<string> VisibleOrderKeys { get; set; } = new List<string>();
        public List<string> ExternalDataKeys { get; set; } = new List<string>();
        public List<OrderStatusFilter> OrderStatuses { get; set; } = new List<OrderStatusFilter>();
    }

    public class OrderStatusFilter
    {
        // Например, "kitchenStatus" или "deliveryStatus"
        public string StatusType { get; set; }

        // Массив значений для этого типа, например, ["waiting", "cooking"]
        public List<string> Statuses { get; set; } = new List<string>();
    }
}
