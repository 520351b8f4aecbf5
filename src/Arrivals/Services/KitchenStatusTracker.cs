/*
 * Records kitchen-order status as immutable snapshots and turns them into single log lines.
 * Capture reads each non-deleted cooking item's name, cooking place and processing status, plus an
 * order-level status and an optional reason the order is not shown. KitchenStatusTracker keeps the
 * last snapshot per kitchen order under one lock. Track returns either a full "new" line or a diff
 * from FormatChange, and null when nothing changed. Remember sets a silent baseline, and Forget
 * and RetainOnly prune entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.Arrivals.Services
{
    /// <summary>
    /// Immutable description of a kitchen order just before or just after a display transition.
    /// </summary>
    internal sealed class KitchenOrderStatusSnapshot
    {
        /// <summary>
        /// A null notShownReason means the order is shown; FormatChange compares it with plain
        /// string equality.
        /// </summary>
        public KitchenOrderStatusSnapshot(
            Guid kitchenOrderId,
            int number,
            string status,
            IReadOnlyList<KitchenItemStatusSnapshot> items,
            string notShownReason)
        {
            KitchenOrderId = kitchenOrderId;
            Number = number;
            Status = status;
            Items = items;
            NotShownReason = notShownReason;
        }

        public Guid KitchenOrderId { get; }
        public int Number { get; }
        public string Status { get; }
        public IReadOnlyList<KitchenItemStatusSnapshot> Items { get; }
        public string NotShownReason { get; }
    }

    /// <summary>
    /// Key identifies the item across snapshots; FormatChange compares only Status, so renames
    /// alone produce no clause.
    /// </summary>
    internal sealed class KitchenItemStatusSnapshot
    {
        public KitchenItemStatusSnapshot(string key, string name, string cookingPlace, string status)
        {
            Key = key;
            Name = name;
            CookingPlace = cookingPlace;
            Status = status;
        }

        public string Key { get; }
        public string Name { get; }
        /// <summary>
        /// Cooking area (the product's CookingPlaceType, falling back to the item's kitchen).
        /// </summary>
        public string CookingPlace { get; }
        public string Status { get; }
    }

    internal static class KitchenStatusLog
    {
        /// <summary>
        /// Starts every line built by FormatFull and FormatChange.
        /// </summary>
        public const string Prefix = "[kitchen-status]";
        public const string ScreenFiltersReason = "screen filters";

        /// <summary>
        /// Names and places are cut to 30 characters, ellipsis included, and lists to 30 entries.
        /// </summary>
        internal const int MaxTextLength = 30;
        internal const int MaxEntries = 30;
        private const string Unknown = "?";
        private const string NoStatus = "none";

        /// <summary>
        /// "Ready" gives "Ready not in any area"; null gives "none not in any area".
        /// </summary>
        public static string NotInAnyAreaReason(string status)
        {
            return (status ?? NoStatus) + " not in any area";
        }

        /// <summary>
        /// Null Items count as empty. The order-level Status comes from
        /// ArrivalsOrderFactory.GetKitchenStatusDisplayFromItems with the same flag and optional
        /// base order.
        /// </summary>
        public static KitchenOrderStatusSnapshot Capture(
            IKitchenOrder kitchenOrder,
            bool packedStatusOnCookingEnabled,
            string notShownReason,
            IOrder baseOrder = null)
        {
            var items = new List<KitchenItemStatusSnapshot>();
            var index = 0;
            foreach (var item in kitchenOrder.Items ?? new IKitchenOrderCookingItem[0])
            {
                // The key is computed before the skip, so the positional index counts null and
                // deleted entries too: with items [null, X] and X having an empty Id, X's key is
                // "#1".
                var key = item != null && item.Id != Guid.Empty ? item.Id.ToString() : "#" + index;
                index++;
                if (item == null || item.Deleted)
                    continue;
                items.Add(new KitchenItemStatusSnapshot(
                    key,
                    Shorten(GetItemName(item)),
                    Shorten(GetCookingPlace(item)),
                    item.ProcessingStatus.ToString()));
            }

            return new KitchenOrderStatusSnapshot(
                kitchenOrder.Id,
                kitchenOrder.Number,
                ArrivalsOrderFactory.GetKitchenStatusDisplayFromItems(kitchenOrder, packedStatusOnCookingEnabled, baseOrder),
                items,
                notShownReason);
        }

        /// <summary>
        /// For kind "new", order 12, status Cooking and one soup item, this gives "[kitchen-status]
        /// new #12 → Cooking: Soup[Hot]=Processing1", with "; not shown: reason" appended when set.
        /// </summary>
        public static string FormatFull(string kind, KitchenOrderStatusSnapshot snapshot)
        {
            var items = snapshot.Items.Count == 0
                ? "no items"
                : JoinLimited(snapshot.Items.Select(FormatItem).ToList());
            var line = $"{Prefix} {kind} #{snapshot.Number} → {snapshot.Status ?? NoStatus}: {items}";
            return snapshot.NotShownReason == null ? line : line + "; not shown: " + snapshot.NotShownReason;
        }

        /// <summary>
        /// Describes what changed between two snapshots of the same kitchen order;
        /// <c>null</c> when nothing changed.
        /// </summary>
        public static string FormatChange(KitchenOrderStatusSnapshot before, KitchenOrderStatusSnapshot after)
        {
            // GroupBy with First keeps the first item when keys repeat, where a plain ToDictionary
            // would throw.
            var afterItems = after.Items.GroupBy(x => x.Key).ToDictionary(g => g.Key, g => g.First());
            var beforeKeys = new HashSet<string>(before.Items.Select(x => x.Key));

            var clauses = new List<string>();
            foreach (var previous in before.Items)
            {
                if (!afterItems.TryGetValue(previous.Key, out var current))
                {
                    clauses.Add("-" + previous.Name);
                }
                else if (current.Status != previous.Status)
                {
                    clauses.Add(current.Name + ": " + previous.Status + "→" + current.Status);
                }
            }

            // For a soup moving from Processing1 to Processed and the order from Cooking to Ready,
            // the line is "[kitchen-status] #12 Soup: Processing1→Processed; order Cooking→Ready".
            clauses.AddRange(after.Items.Where(x => !beforeKeys.Contains(x.Key)).Select(x => "+" + FormatItem(x)));

            var orderChanged = before.Status != after.Status;
            var reasonChanged = before.NotShownReason != after.NotShownReason;
            // Null only when no item clause exists and both the order status and the reason are
            // unchanged.
            if (clauses.Count == 0 && !orderChanged && !reasonChanged)
                return null;

            var parts = new List<string>();
            if (clauses.Count > 0)
                parts.Add(JoinLimited(clauses));
            // An order part is always present, showing either the transition or the current
            // status.
            parts.Add(orderChanged
                ? "order " + (before.Status ?? NoStatus) + "→" + (after.Status ?? NoStatus)
                : "order " + (after.Status ?? NoStatus));
            // When the reason changes from one non-null value to another, only the new one is
            // shown; "shown" appears only when a reason is cleared.
            if (after.NotShownReason != null)
                parts.Add("not shown: " + after.NotShownReason);
            else if (before.NotShownReason != null)
                parts.Add("shown");
            return $"{Prefix} #{after.Number} {string.Join("; ", parts)}";
        }

        private static string FormatItem(KitchenItemStatusSnapshot item)
        {
            return item.Name + "[" + item.CookingPlace + "]=" + item.Status;
        }

        /// <summary>
        /// With 32 entries the first 30 are joined, followed by "; … +2".
        /// </summary>
        private static string JoinLimited(IReadOnlyCollection<string> entries)
        {
            var joined = string.Join("; ", entries.Take(MaxEntries));
            return entries.Count <= MaxEntries ? joined : $"{joined}; … +{entries.Count - MaxEntries}";
        }

        /// <summary>
        /// A product item uses Name before KitchenName and appends the size name when present.
        /// Other item types, or items with no name, return null, which Shorten renders as "?".
        /// </summary>
        private static string GetItemName(IKitchenOrderCookingItem item)
        {
            string name = null;
            if (item is IKitchenOrderProductItem productItem)
            {
                name = productItem.Product?.Name ?? productItem.Product?.KitchenName;
            }
            else if (item is IKitchenOrderCompoundItem compoundItem)
            {
                // A single-component compound is named by its component, a two-component one by its template.
                name = compoundItem.SecondaryComponent == null
                    ? compoundItem.PrimaryComponent?.Product?.Name ?? compoundItem.PrimaryComponent?.Product?.KitchenName
                    : compoundItem.Template?.Name;
                // A single-component compound whose component has no name also falls back to the
                // template name.
                if (string.IsNullOrWhiteSpace(name))
                    name = compoundItem.Template?.Name;
            }
            if (string.IsNullOrWhiteSpace(name))
                return null;
            var size = item.Size?.Name ?? item.Size?.KitchenName;
            return string.IsNullOrWhiteSpace(size) ? name : name + " " + size;
        }

        /// <summary>
        /// A compound item uses its primary component's product; without a CookingPlaceType name,
        /// the item's Kitchen name is used.
        /// </summary>
        private static string GetCookingPlace(IKitchenOrderCookingItem item)
        {
            IProduct product = null;
            if (item is IKitchenOrderProductItem productItem)
                product = productItem.Product;
            else if (item is IKitchenOrderCompoundItem compoundItem)
                product = compoundItem.PrimaryComponent?.Product;
            var cookingPlace = product?.CookingPlaceType?.Name;
            return !string.IsNullOrWhiteSpace(cookingPlace) ? cookingPlace : item.Kitchen?.Name;
        }

        /// <summary>
        /// Line breaks become spaces before trimming; a 40-character name becomes its first 29
        /// characters plus "…", 30 in all.
        /// </summary>
        private static string Shorten(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return Unknown;
            var normalized = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return normalized.Length <= MaxTextLength ? normalized : normalized.Substring(0, MaxTextLength - 1) + "…";
        }
    }

    /// <summary>
    /// Last observed snapshot per kitchen order, so each new observation can be logged
    /// as a change against the previous one.
    /// </summary>
    internal sealed class KitchenStatusTracker
    {
        /// <summary>
        /// Guards the dictionary in all four tracker methods, which may be called from different
        /// threads.
        /// </summary>
        private readonly object sync = new object();
        private readonly Dictionary<Guid, KitchenOrderStatusSnapshot> lastByKitchenOrderId = new Dictionary<Guid, KitchenOrderStatusSnapshot>();

        /// <summary>
        /// Records the reference point without reporting anything, so a restart of the plugin
        /// (which tracks kitchen orders again from scratch) does not report every card as changed.
        /// </summary>
        public void Remember(KitchenOrderStatusSnapshot snapshot)
        {
            // Overwrites any earlier snapshot for the same id.
            lock (sync)
                lastByKitchenOrderId[snapshot.KitchenOrderId] = snapshot;
        }

        /// <summary>
        /// Line to record for the observation, or <c>null</c> when it changes nothing.
        /// Orders this terminal has never tracked are reported once, as new.
        /// </summary>
        public string Track(KitchenOrderStatusSnapshot snapshot)
        {
            lock (sync)
            {
                // The snapshot is stored even when the returned line is null, so the next call
                // diffs against this observation.
                var hadPrevious = lastByKitchenOrderId.TryGetValue(snapshot.KitchenOrderId, out var previous);
                lastByKitchenOrderId[snapshot.KitchenOrderId] = snapshot;
                return hadPrevious
                    ? KitchenStatusLog.FormatChange(previous, snapshot)
                    : KitchenStatusLog.FormatFull("new", snapshot);
            }
        }

        /// <summary>
        /// After Forget, the next Track for that id is reported as new.
        /// </summary>
        public void Forget(Guid kitchenOrderId)
        {
            lock (sync)
                lastByKitchenOrderId.Remove(kitchenOrderId);
        }

        /// <summary>
        /// ToList copies the ids first, because removing while enumerating Keys would throw; an
        /// empty set clears every entry.
        /// </summary>
        public void RetainOnly(ISet<Guid> kitchenOrderIds)
        {
            lock (sync)
            {
                foreach (var id in lastByKitchenOrderId.Keys.Where(id => !kitchenOrderIds.Contains(id)).ToList())
                    lastByKitchenOrderId.Remove(id);
            }
        }
    }
}
