using System.Collections.Generic;

namespace Brarovo.Front.Api.Arrivals.Models
{
    /// <summary>
    /// Answer of the orders route: the orders, and for a display the orders of each of its areas.
    /// </summary>
    public class OrdersResponse
    {
        public List<Order> Orders { get; set; }
        public Dictionary<string, List<Order>> Areas { get; set; }
    }
}
