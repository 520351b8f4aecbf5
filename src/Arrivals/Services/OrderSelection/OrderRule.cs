/*
 * Runs an order through a fixed list of rules for one screen element and reports the first rule
 * that refuses it, as an OrderRejection holding the rule's position, name, reason and, for rules
 * that check the element, the element uuid. The shared Element chain is the one the selector uses
 * for every area and popup.
 */
using System;
using Brarovo.Front.Api.Arrivals.Models;
using Brarovo.Front.Api.Arrivals.Services.OrderSelection.Rules;

namespace Brarovo.Front.Api.Arrivals.Services.OrderSelection
{
	/// <summary>
	/// Why an order failed an element (or display) check: which rule stopped it and which element it happened in.
	/// </summary>
	public sealed class OrderRejection
	{
		internal OrderRejection(int ruleIndex, string rule, string reason, string elementUuid)
		{
			RuleIndex = ruleIndex;
			Rule = rule;
			Reason = reason;
			ElementUuid = elementUuid;
		}

		/// <summary>
		/// Position of the rejecting rule in its chain, counted from zero; in the Element chain a
		/// TemplateRule rejection gives 5.
		/// </summary>
		public int RuleIndex { get; }

		public string Rule { get; }

		public string Reason { get; }

		/// <summary>Element uuid. Null when the rejecting rule does not check the element.</summary>
		public string ElementUuid { get; }

		public override string ToString()
		{
			string element = ElementUuid == null ? string.Empty : " in " + LogText.ShortId(ElementUuid);
			return Rule + " (" + Reason + ")" + element;
		}
	}

	/// <summary>
	/// Runs rules in order and stops at the first one that rejects.
	/// </summary>
	sealed class OrderRuleChain
	{
		private readonly IOrderRule[] rules;

		public OrderRuleChain(params IOrderRule[] rules)
		{
			this.rules = rules ?? throw new ArgumentNullException(nameof(rules));
		}

		public OrderRejection Check(OrderRuleContext context, Order order)
		{
			for (int i = 0; i < rules.Length; i++)
			{
				// A null reason means the rule lets the order through; any other string is taken
				// as the rejection reason.
				string reason = rules[i].Check(context, order);
				if (reason == null) continue;
				string elementUuid = rules[i].ChecksElement ? context.Element.Uuid : null;
				return new OrderRejection(i, rules[i].Name, reason, elementUuid);
			}
			// Null means every rule passed, which is also the result for an empty chain.
			return null;
		}
	}

	/// <summary>
	/// Order of rules here matters.
	/// </summary>
	static class OrderRuleChains
	{
		public static readonly OrderRuleChain Element = new OrderRuleChain(
			new TerminalGroupRule(),
			new QueueRule(),
			new OrderTypeRule(),
			new SourceRule(),
			new StatusRule(),
			new TemplateRule(),
			new TableRule(),
			new OrderTypeDictionaryRule());
	}
}
