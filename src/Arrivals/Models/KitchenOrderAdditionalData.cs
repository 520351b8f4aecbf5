/*
 * Optional kitchen state for an order: a nullable state code, nullable deleted and clear flags,
 * one queue and a list of queues.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.Arrivals.Models
{
    public class KitchenOrderAdditionalData
    {
        public int? state { get; set; }
        public bool? deleted { get; set; }
        public bool? clear { get; set; }
        public KitchenOrderQueueData queue { get; set; }
        public List<KitchenOrderQueueData> queues { get; set; }
    }
}
