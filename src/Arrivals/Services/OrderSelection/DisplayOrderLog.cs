/*
 * Keeps, per display, the last logged decision for each order and turns a fresh selection into log
 * lines only for orders whose decision text changed. Write holds the lock only while diffing
 * against and replacing the stored decisions. It logs outside the lock and reports any failure as
 * an error instead of throwing. CollectLines compares strings built by DecisionKey and groups the
 * changes by new decision, so large groups collapse into one line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Arrivals.Models;

namespace Brarovo.Front.Api.Arrivals.Services.OrderSelection
{
    /// <summary>
    /// Журнал решений «показан ли заказ на дисплее и в каких областях».
    ///
    /// Дисплей опрашивается каждую секунду, и решения считаются заново, поэтому строка пишется
    /// только когда решение для пары (дисплей, заказ) изменилось против последнего записанного.
    /// Если одно и то же решение получили больше <see cref="GroupThreshold"/> заказов,
    /// в лог попадает одна строка с их номерами.
    /// </summary>
    public sealed class DisplayOrderLog
    {
        /// <summary>
        /// A single shared instance, so the remembered decisions are common to every caller.
        /// </summary>
        public static DisplayOrderLog Instance { get; } = new DisplayOrderLog();

        internal const int GroupThreshold = 3;

        private readonly object sync = new object();

        // последнее записанное решение: дисплей -> ключ заказа -> решение
        private readonly Dictionary<string, Dictionary<string, string>> decisions =
            new Dictionary<string, Dictionary<string, string>>();

        /// <summary>Записать решения одного дисплея за один проход отбора.</summary>
        public void Write(string displayId, DisplaySelection selection)
        {
            try
            {
                List<string> lines;
                lock (sync)
                {
                    lines = CollectLines(displayId, selection);
                }

                // запись в лог — вне блокировки
                lines.ForEach(line => PluginContext.Log.Info(line));
            }
            catch (Exception e)
            {
                // ошибка записи лога не должна прерывать обработку
                PluginContext.Log.Error("[screen] Failed to write the order log for display=" + displayId, e);
            }
        }

        private List<string> CollectLines(string displayId, DisplaySelection selection)
        {
            // With no entry for this display yet, every order counts as changed and no "was" part
            // is printed.
            decisions.TryGetValue(displayId, out var previous);
            var current = new Dictionary<string, string>();
            var changes = new List<Change>();

            foreach (var pair in selection.Decisions)
            {
                // заказ с уже встреченным ключом учитывается один раз
                var orderKey = OrderLogText.Key(pair.Key);
                if (current.ContainsKey(orderKey))
                {
                    continue;
                }

                // Orders are matched across passes by OrderLogText.Key, not by reference.
                var change = new Change(
                    pair.Key, pair.Value,
                    previous != null && previous.TryGetValue(orderKey, out var was) ? was : null);
                current[orderKey] = change.Key;
                if (change.Key != change.WasKey)
                {
                    changes.Add(change);
                }
            }

            // The map is replaced whole, so orders missing from this pass are forgotten; an order
            // that comes back is logged again as new.
            decisions[displayId] = current;

            // Example: five orders newly shown in the same areas exceed the threshold of three and
            // give one line listing #number for each. Three or fewer give one full line per order,
            // with its previous decision when one is known. GroupBy keeps groups in first-seen
            // order.
            return changes
                .GroupBy(change => change.Key)
                .SelectMany(group => group.Count() <= GroupThreshold
                    ? group.Select(change => change.Describe(displayId))
                    // одинаковое решение у многих заказов — одна строка вместо N
                    : new[]
                    {
                        "[screen] display=" + displayId + " " + group.Key + ": "
                        + string.Join(" ", group.Select(change => "#" + change.Order.Number)),
                    })
                .ToList();
        }

        /// <summary>
        /// This string is what gets compared. Hidden orders are keyed by rule name only, so a
        /// change in rejection details under the same rule is not logged again.
        /// </summary>
        private static string DecisionKey(OrderDecision decision)
        {
            if (!decision.IsShown)
            {
                return "hidden by " + (decision.Rejection?.Rule ?? "no areas");
            }

            var areas = decision.Areas.Select(LogText.ShortId)
                .Concat(decision.Popups.Select(uuid => "popup " + LogText.ShortId(uuid)));
            return "shown in " + string.Join(", ", areas);
        }

        private sealed class Change
        {
            public Change(Order order, OrderDecision decision, string wasKey)
            {
                Order = order;
                Decision = decision;
                WasKey = wasKey;
                Key = DecisionKey(decision);
            }

            public Order Order { get; }

            public OrderDecision Decision { get; }

            public string Key { get; }

            public string WasKey { get; }

            public string Describe(string displayId)
            {
                var was = WasKey == null ? string.Empty : " (was " + WasKey + ")";
                // Hidden orders print the full rejection text here, which carries more detail than
                // the key.
                var what = Decision.IsShown ? Key : "hidden: " + (Decision.Rejection?.ToString() ?? "no areas");
                return "[screen] " + OrderLogText.Prefix(Order) + " display=" + displayId
                    + " " + OrderLogText.Statuses(Order) + ": " + what + was;
            }
        }
    }
}
