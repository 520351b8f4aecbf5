using System;

namespace Brarovo.Front.Api.Arrivals.Services
{
    /// <summary>
    /// Describes a single status change event captured by the order pipeline.
    /// </summary>
    public class OrderStatusChangeRecord
    {
        /// <summary>
        /// The shown code gives no fixed set of values for StatusType or Status.
        /// </summary>
        public string StatusType { get; set; }
        public string Status { get; set; }
        public DateTime ChangedAtUtc { get; set; }
    }
}
