/*
 * Identifies a kitchen queue by three integer codes and one string type code.
 */
namespace Brarovo.Front.Api.Arrivals.Models
{
    public class KitchenOrderQueueData
    {
        public int query_type_code { get; set; }
        public int group_code { get; set; }
        public int queue_code { get; set; }
        public string queue_type_code { get; set; }
    }
}
