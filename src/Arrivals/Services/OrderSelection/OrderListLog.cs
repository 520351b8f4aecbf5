/*
 * Keeps the latest reason each order was left out of every display and writes the list's movement
 * to the plugin log. Rejected stores one entry per order, replaced only when the display/rule
 * signature changes; Write compares the old and new lists by order ID, logs removals, additions
 * and status changes, and then logs each stored rejection not yet written. Both work on the shared
 * dictionary under one lock, and the log lines are written after the lock is released. A stored
 * rejection leaves the dictionary when its order appears in the list, or when pruning runs and it
 * has already been logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Arrivals.Models;

namespace Brarovo.Front.Api.Arrivals.Services.OrderSelection
{
    /// <summary>
    /// Which orders the rules have left out, and why, and how the order list has changed.
    /// </summary>
    public sealed class OrderListLog
    {
        /// <summary>
        /// One shared instance, so rejections recorded by the rules and the list writes meet in the
        /// same dictionary.
        /// </summary>
        public static OrderListLog Instance { get; } = new OrderListLog();

        public const string NotShownReason = "not shown by screen filters";

        public const string EmptySummary = "added=0, statusChanged=0, removed=0";

        /// <summary>
        /// Above this many kept rejections, those already logged are dropped; an unlogged one is
        /// never dropped.
        /// </summary>
        internal const int MaxRejections = 2000;

        private readonly object sync = new object();
        /// <summary>
        /// Keyed by OrderLogText.Key of the order; an entry stays until the order appears in a new
        /// list or pruning drops it after it has been logged.
        /// </summary>
        private readonly Dictionary<string, Rejection> rejections = new Dictionary<string, Rejection>();

        /// <summary>
        /// Remembers that the order is out of the list and why - once: a message that only refreshes
        /// the same reason changes nothing, so the kept reason is already right.
        /// </summary>
        public void Rejected(Models.Order order, List<KeyValuePair<string, OrderRejection>> byDisplay)
        {
            // The signature pairs each display key with its rejecting rule, or "-" when that
            // display has no rejection, e.g. "d1:r2;d2:-".
            var key = string.Join(";", byDisplay.Select(pair => pair.Key + ":" + (pair.Value?.Rule ?? "-")));
            lock (sync)
            {
                // An unchanged signature returns early, so the entry's Logged flag stays as it is
                // and the same reason is not logged again; a new signature replaces the entry with
                // Logged false, so the next Write logs it.
                if (rejections.TryGetValue(OrderLogText.Key(order), out var known) && known.Key == key)
                {
                    return;
                }

                var text = string.Join("; ", byDisplay.Select(pair => "display " + pair.Key + " " + (pair.Value?.ToString() ?? "has no areas")));
                rejections[OrderLogText.Key(order)] = new Rejection(order, key, text);
            }
        }

        /// <summary>
        /// Writes the order list's movement since the last write and returns a summary of it.
        /// </summary>
        public string Write(List<Models.Order> oldOrders, List<Models.Order> newOrders, Func<Guid, string> getRemovalReason)
        {
            var oldById = ById(oldOrders);
            var newById = ById(newOrders);
            var lines = new List<string>();
            // Removed orders are those only in the old list, added ones only in the new list;
            // orders in both are checked for status changes, and a null from DescribeStatusChange
            // means nothing changed.
            var removed = oldById.Values.Where(order => !newById.ContainsKey(order.Id)).ToList();
            var added = newById.Values.Where(order => !oldById.ContainsKey(order.Id)).ToList();
            var changed = newById.Values.Where(order => oldById.ContainsKey(order.Id))
                .Select(order => DescribeStatusChange(oldById[order.Id], order))
                .Where(line => line != null)
                .ToList();

            lock (sync)
            {
                // Removal lines come first, while the rejections still hold the reasons that
                // RemovalReason may use.
                lines.AddRange(removed.Select(order => "[order] " + OrderLogText.Prefix(order) + " removed: " + RemovalReason(order, getRemovalReason)));
                lines.AddRange(added.Select(DescribeAdded));
                lines.AddRange(changed);
                // An order in the new list is shown, so any rejection kept for it no longer
                // applies.
                newById.Values.ToList().ForEach(order => rejections.Remove(OrderLogText.Key(order)));
                // Runs after RemovalReason, so a rejection already quoted in a removal line is
                // marked logged and not repeated as "not added".
                lines.AddRange(TakeNotAdded());
                Prune();
            }

            // Logging happens outside the lock, so slow log output does not hold up Rejected
            // calls.
            lines.ForEach(line => PluginContext.Log.Info(line));
            // With no movement this text equals EmptySummary.
            return string.Format("added={0}, statusChanged={1}, removed={2}", added.Count, changed.Count, removed.Count);
        }

        private static Dictionary<Guid, Models.Order> ById(List<Models.Order> orders)
        {
            // A null list counts as empty, null entries are skipped, and with duplicate IDs the
            // first order wins.
            return (orders ?? new List<Models.Order>())
                .Where(order => order != null)
                .GroupBy(order => order.Id)
                .ToDictionary(group => group.Key, group => group.First());
        }

        private string RemovalReason(Models.Order order, Func<Guid, string> getRemovalReason)
        {
            var reason = getRemovalReason(order.Id);
            // Only the generic not-shown reason is expanded into the per-display detail, and
            // quoting the rejection marks it logged; any other reason is returned unchanged. This
            // runs inside Write's lock.
            if (reason == NotShownReason && rejections.TryGetValue(OrderLogText.Key(order), out var rejection))
            {
                rejection.Logged = true;
                return "not shown by any display: " + rejection.Text;
            }

            return reason;
        }

        private static string DescribeAdded(Models.Order order)
        {
            // The table part is left out when there is no table number.
            var table = string.IsNullOrEmpty(order.TableNumber) ? string.Empty : " table=" + order.TableNumber;
            return "[order] " + OrderLogText.Prefix(order)
                + " tg=" + LogText.ShortId(order.TerminalGroupId)
                + " added: " + OrderLogText.Statuses(order)
                + " type=" + LogText.Value(order.OrderServiceType)
                + " source=" + LogText.Value(order.SourceName)
                + table;
        }

        private static string DescribeStatusChange(Models.Order oldOrder, Models.Order newOrder)
        {
            var changes = new List<string>();
            AddChange(changes, "kitchen", OrderLogText.KitchenStatus(oldOrder), OrderLogText.KitchenStatus(newOrder));
            AddChange(changes, "delivery", oldOrder.DeliveryStatus, newOrder.DeliveryStatus);
            AddChange(changes, "balancer", oldOrder.BalancerStatus, newOrder.BalancerStatus);
            return changes.Count == 0 ? null : "[order] " + OrderLogText.Prefix(newOrder) + " " + string.Join(", ", changes);
        }

        private static void AddChange(List<string> changes, string name, string was, string now)
        {
            // Ordinal string comparison, so null and empty count as a change even though both
            // print as "(none)". Example line: "delivery (none) -> X".
            if (was != now)
            {
                changes.Add(name + " " + LogText.Value(was) + " -> " + LogText.Value(now));
            }
        }

        private List<string> TakeNotAdded()
        {
            // Returns each rejection not yet logged and marks it, so every distinct reason is
            // written once.
            var pending = rejections.Values.Where(rejection => !rejection.Logged).ToList();
            pending.ForEach(rejection => rejection.Logged = true);
            return pending.Select(rejection => "[order] " + OrderLogText.Prefix(rejection.Order) + " not added: " + rejection.Text).ToList();
        }

        private void Prune()
        {
            // Pruning starts only above MaxRejections, then removes every logged entry; unlogged
            // ones stay even if the count is still above the limit.
            if (rejections.Count <= MaxRejections)
            {
                return;
            }

            rejections.Where(pair => pair.Value.Logged).Select(pair => pair.Key).ToList().ForEach(key => rejections.Remove(key));
        }

        /// <summary>
        /// Key holds the display/rule signature from Rejected, not the dictionary key.
        /// </summary>
        private sealed class Rejection
        {
            public Rejection(Models.Order order, string key, string text)
            {
                Order = order;
                Key = key;
                Text = text;
            }

            public Models.Order Order { get; }

            public string Key { get; }

            public string Text { get; }

            /// <summary>
            /// Set once the text has gone into a removal or "not added" line; pruning may remove
            /// only entries where it is set.
            /// </summary>
            public bool Logged { get; set; }
        }
    }
}
