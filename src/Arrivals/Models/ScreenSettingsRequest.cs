/*
 * Describes how one display filters and lays out orders. It lists the order fields and external
 * data keys to show, status filters, terminal groups, and filters for queues, order types, sources
 * and tables. It also holds external number sources and the screen's areas and popups.
 * ElementFilter narrows orders for each area or popup, ValueFilter pairs a FilterMode with values,
 * and QueueFilter lists queue type codes. The lists initialized inline start empty; every other
 * collection and filter property starts null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.Arrivals.Models
{
    public class ScreenSettingsRequest
    {
        public string DisplayId { get; set; }
        public bool IsReady { get; set; }
        public List<string> VisibleOrderKeys { get; set; } = new List<string>();
        public List<string> ExternalDataKeys { get; set; } = new List<string>();
        public List<OrderStatusFilter> OrderStatuses { get; set; } = new List<OrderStatusFilter>();
        public List<Guid> TerminalGroups { get; set; }
        public List<string> OrderTypeFilter { get; set; }
        public QueueFilter Queues { get; set; }
        public ValueFilter OrderTypes { get; set; }
        public ValueFilter Sources { get; set; }
        public ValueFilter Tables { get; set; }
        public List<ExternalNumberSourceSetting> ExternalOrderNumberSources { get; set; }
        public List<ElementFilter> Areas { get; set; }
        public List<ElementFilter> Popups { get; set; }
    }

    /// <summary>An area or popup of a display: the statuses it shows and its own filters.</summary>
    public class ElementFilter
    {
        public string Uuid { get; set; }
        public int ScreenIndex { get; set; }
        /// <summary>
        /// This enum is separate from OrderStatusFilter.StatusType, which is a free string.
        /// </summary>
        public StatusType StatusType { get; set; }
        public List<string> Statuses { get; set; } = new List<string>();
        public ValueFilter OrderTypes { get; set; }
        public ValueFilter Sources { get; set; }
        /// <summary>
        /// The template is kept as a raw JSON token, so its shape is not checked here.
        /// </summary>
        public JToken Template { get; set; }
    }

    public enum StatusType
    {
        Kitchen,
        Delivery,
        Balancer
    }

    /// <summary>
    /// Any is the first member, so a ValueFilter whose Mode is never set has Mode Any.
    /// </summary>
    public enum FilterMode
    {
        Any,
        Show,
        Hide
    }

    public class ValueFilter
    {
        public FilterMode Mode { get; set; }
        public List<string> Values { get; set; } = new List<string>();
    }

    public class QueueFilter
    {
        public List<string> TypeCodes { get; set; } = new List<string>();
    }

    public class ExternalNumberSourceSetting
    {
        public int? Id { get; set; }
        public string Name { get; set; }
    }

    public class OrderStatusFilter
    {
        // Например, "kitchenStatus" или "deliveryStatus"
        public string StatusType { get; set; }

        // Массив значений для этого типа, например, ["waiting", "cooking"]
        public List<string> Statuses { get; set; } = new List<string>();
    }
}
