/*
 * The rules of the Element chain (OrderRuleChains.Element). Each returns null when the order
 * passes and the reason text when it is refused. Display-wide filters come from the display,
 * the rest from the area or popup being checked.
 */
using System.Linq;
using Brarovo.Front.Api.Arrivals.Models;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.Arrivals.Services.OrderSelection.Rules
{
	interface IOrderRule
	{
		string Name { get; }

		/// <summary>True when the rule reads the element, so its rejection names the element.</summary>
		bool ChecksElement { get; }

		string Check(OrderRuleContext context, Order order);
	}

	/// <summary>Only orders of the display's terminal groups, when the display lists any.</summary>
	sealed class TerminalGroupRule : IOrderRule
	{
		public string Name => "terminalGroup";
		public bool ChecksElement => false;

		public string Check(OrderRuleContext context, Order order)
		{
			var groups = context.Display.TerminalGroups;
			if (groups == null || groups.Count == 0 || groups.Contains(order.TerminalGroupId)) return null;
			return "terminal group " + order.TerminalGroupId + " not in " + LogText.List(groups.Select(g => g.ToString()).ToList());
		}
	}

	/// <summary>Only orders in one of the display's queue types, when the display lists any.</summary>
	sealed class QueueRule : IOrderRule
	{
		public string Name => "queue";
		public bool ChecksElement => false;

		public string Check(OrderRuleContext context, Order order)
		{
			var typeCodes = context.Display.Queues?.TypeCodes;
			if (typeCodes == null || typeCodes.Count == 0) return null;
			var orderCodes = (order.Queues ?? Enumerable.Empty<KitchenOrderQueueData>())
				.Concat(order.Queue == null ? Enumerable.Empty<KitchenOrderQueueData>() : new[] { order.Queue })
				.Select(queue => queue?.queue_type_code)
				.ToList();
			if (orderCodes.Any(typeCodes.Contains)) return null;
			return "queue " + LogText.List(orderCodes) + " not in " + LogText.List(typeCodes);
		}
	}

	/// <summary>The order's service type against the display's and then the element's filter.</summary>
	sealed class OrderTypeRule : IOrderRule
	{
		public string Name => "orderType";
		public bool ChecksElement => true;

		public string Check(OrderRuleContext context, Order order)
		{
			if (!FilterValues.Accepts(context.Display.OrderTypes, order.OrderServiceType))
				return FilterValues.Describe(context.Display.OrderTypes, "order type", order.OrderServiceType);
			if (!FilterValues.Accepts(context.Element.OrderTypes, order.OrderServiceType))
				return FilterValues.Describe(context.Element.OrderTypes, "order type", order.OrderServiceType);
			return null;
		}
	}

	/// <summary>The order's source against the display's and then the element's filter.</summary>
	sealed class SourceRule : IOrderRule
	{
		public string Name => "source";
		public bool ChecksElement => true;

		public string Check(OrderRuleContext context, Order order)
		{
			if (!FilterValues.Accepts(context.Display.Sources, order.SourceName))
				return FilterValues.Describe(context.Display.Sources, "source", order.SourceName);
			if (!FilterValues.Accepts(context.Element.Sources, order.SourceName))
				return FilterValues.Describe(context.Element.Sources, "source", order.SourceName);
			return null;
		}
	}

	/// <summary>One of the element's statuses must be the order's; the matched key is kept.</summary>
	sealed class StatusRule : IOrderRule
	{
		public string Name => "status";
		public bool ChecksElement => true;

		public string Check(OrderRuleContext context, Order order)
		{
			var statuses = AreaStatusSelection.Read(context.Element.StatusType, context.Element.Statuses);
			var match = AreaStatusSelection.Match(statuses, context.KitchenStatus, order.DeliveryStatus, context.BalancerStatus);
			if (match == null)
				return "status " + LogText.Value(context.KitchenStatus) + " not in " + LogText.List(context.Element.Statuses);
			context.MatchedStatus = match.Key;
			return null;
		}
	}

	/// <summary>
	/// Each field of the element's template must equal the order's field of the same name, by
	/// JavaScript loose equality; an element without a template takes every order.
	/// </summary>
	sealed class TemplateRule : IOrderRule
	{
		public string Name => "template";
		public bool ChecksElement => true;

		public string Check(OrderRuleContext context, Order order)
		{
			if (!(context.Element.Template is JObject template)) return null;
			var fields = JObject.FromObject(order);
			foreach (var property in template.Properties())
			{
				var value = fields.GetValue(property.Name, System.StringComparison.OrdinalIgnoreCase);
				if (!JsValue.LooseEquals(value, property.Value))
					return property.Name + " " + LogText.Value(JsValue.ToJsString(value)) + " is not " + LogText.Value(JsValue.ToJsString(property.Value));
			}
			return null;
		}
	}

	/// <summary>The order's table number against the display's table filter.</summary>
	sealed class TableRule : IOrderRule
	{
		public string Name => "table";
		public bool ChecksElement => false;

		public string Check(OrderRuleContext context, Order order)
		{
			return FilterValues.Accepts(context.Display.Tables, order.TableNumber)
				? null
				: FilterValues.Describe(context.Display.Tables, "table", order.TableNumber);
		}
	}

	/// <summary>Only the service types the display's order type list names, when it names any.</summary>
	sealed class OrderTypeDictionaryRule : IOrderRule
	{
		public string Name => "orderTypeFilter";
		public bool ChecksElement => false;

		public string Check(OrderRuleContext context, Order order)
		{
			var allowed = context.Display.OrderTypeFilter;
			if (allowed == null || allowed.Count == 0 || FilterValues.Contains(allowed, order.OrderServiceType)) return null;
			return "order type " + LogText.Value(order.OrderServiceType) + " not in " + LogText.List(allowed);
		}
	}
}
