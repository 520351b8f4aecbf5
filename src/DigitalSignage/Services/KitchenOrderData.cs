/*
 * Holds one kitchen order's balancer state; entries are matched to screen orders by
 * KitchenOrderId, and Clear or Deleted hides the order.
 */
using System;
using System.Text.Json;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    internal class KitchenOrderData
    {
        public Guid KitchenOrderId { get; set; }

        public int State { get; set; }

        public bool Deleted { get; set; }

        public bool Clear { get; set; }

        public DateTime? LastUpdated { get; set; }

        public Guid? BaseOrderId { get; set; }
    }
}
