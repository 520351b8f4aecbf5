/*
 * Parses the status keys chosen for a screen area into group/status pairs and matches an order's
 * kitchen, delivery and balancer statuses against them. Read turns raw keys into AreaStatus
 * values. Match walks the groups in TypeOrder and returns an area status equal to the order's
 * status in that group. The small switch helpers translate between group names, StatusType and log
 * labels, and map an unknown value to the kitchen group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Arrivals.Models;

namespace Brarovo.Front.Api.Arrivals.Services.OrderSelection
{
    /// <summary>
    /// Выбранные для области статусы.
    ///
    /// Ключ выбранного статуса может содержать свою группу:
    /// <c>kitchenStatuses:&lt;статус&gt;</c>, <c>deliveryStatuses:&lt;статус&gt;</c>,
    /// <c>balancerStatuses:&lt;статус&gt;</c>. Ключ без группы относится к группе по умолчанию
    /// (при неизвестной группе — к кухне); ключ неизвестной группы пропускается.
    /// </summary>
    public static class AreaStatusSelection
    {
        public const string KitchenStatuses = "kitchenStatuses";

        public const string DeliveryStatuses = "deliveryStatuses";

        public const string BalancerStatuses = "balancerStatuses";

        private const char TypeSeparator = ':';

        /// <summary>
        /// Used both to validate prefixes in Read and as the match priority in Match.
        /// </summary>
        public static readonly IReadOnlyList<string> TypeOrder =
            new[] { KitchenStatuses, DeliveryStatuses, BalancerStatuses };

        public sealed class AreaStatus
        {
            public AreaStatus(string type, string status, string key)
            {
                Type = type;
                Status = status;
                Key = key;
            }

            public string Type { get; }

            public string Status { get; }

            /// <summary>
            /// The raw key with its prefix; Status holds the part after the prefix.
            /// </summary>
            public string Key { get; }
        }

        public static List<AreaStatus> Read(StatusType statusType, IEnumerable<string> statuses)
        {
            return Read(TypeName(statusType), statuses);
        }

        public static List<AreaStatus> Read(string statusType, IEnumerable<string> statuses)
        {
            // A statusType outside TypeOrder, null included, makes unprefixed keys kitchen keys.
            var fallback = TypeOrder.Contains(statusType) ? statusType : KitchenStatuses;
            // Example: with deliveryStatuses, the keys ready, kitchenStatuses:cooked, other:x and
            // an empty key give (deliveryStatuses, ready) and (kitchenStatuses, cooked). The last
            // two keys are skipped.
            var result = new List<AreaStatus>();
            foreach (var key in statuses ?? Enumerable.Empty<string>())
            {
                // Checked before KeyType, which needs a non-null key.
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                var prefix = KeyType(key);
                if (prefix == null)
                {
                    result.Add(new AreaStatus(fallback, key, key));
                }
                else if (TypeOrder.Contains(prefix))
                {
                    // The status is everything after the first colon, so kitchenStatuses:a:b
                    // yields status a:b.
                    result.Add(new AreaStatus(prefix, key.Substring(prefix.Length + 1), key));
                }
                // ключ неизвестной группы пропускается
            }

            return result;
        }

        public static string KeyType(string key)
        {
            // Splits at the first colon only. A key starting with a colon has an empty prefix,
            // which Read skips as an unknown group.
            var separator = key.IndexOf(TypeSeparator);
            return separator < 0 ? null : key.Substring(0, separator);
        }

        public static AreaStatus Match(
            IReadOnlyList<AreaStatus> areaStatuses,
            string kitchenStatus,
            string deliveryStatus,
            string balancerStatus)
        {
            return Match(areaStatuses, kitchenStatus, deliveryStatus, balancerStatus, null);
        }

        /// <summary>
        /// Первый подходящий статус в порядке групп: кухня, доставка, баланс. Если задан
        /// <paramref name="isDrawn"/>, предпочитается совпадение, для которого он истинен;
        /// иначе возвращается первое найденное совпадение.
        /// </summary>
        public static AreaStatus Match(
            IReadOnlyList<AreaStatus> areaStatuses,
            string kitchenStatus,
            string deliveryStatus,
            string balancerStatus,
            Func<AreaStatus, bool> isDrawn)
        {
            // The earliest match that isDrawn rejected; it is returned when no match is drawn.
            AreaStatus firstMatch = null;
            foreach (var type in TypeOrder)
            {
                var status = GetMatchStatus(type, kitchenStatus, deliveryStatus, balancerStatus);
                if (string.IsNullOrEmpty(status))
                {
                    continue;
                }

                // Ordinal comparison. If the area lists the same status twice, the first entry is
                // used.
                var match = areaStatuses.FirstOrDefault(
                    x => x.Type == type && string.Equals(x.Status, status, StringComparison.Ordinal));
                if (match == null)
                {
                    continue;
                }

                if (isDrawn == null || isDrawn(match))
                {
                    return match;
                }

                // Example: area statuses kitchen ready and delivery onWay, with an order that has
                // ready and onWay. If isDrawn rejects the kitchen match, the delivery match is
                // returned; if it rejects both, the kitchen match is returned. With no match at
                // all, the result is null.
                firstMatch = firstMatch ?? match;
            }

            return firstMatch;
        }

        /// <summary>Строковый код группы для <see cref="StatusType"/>: префикс ключа статуса.</summary>
        public static string TypeName(StatusType statusType)
        {
            switch (statusType)
            {
                case StatusType.Delivery: return DeliveryStatuses;
                case StatusType.Balancer: return BalancerStatuses;
                default: return KitchenStatuses;
            }
        }

        /// <summary>
        /// Inverse of TypeName for the three group names; anything else becomes Kitchen.
        /// </summary>
        public static StatusType ToStatusType(string type)
        {
            switch (type)
            {
                case DeliveryStatuses: return StatusType.Delivery;
                case BalancerStatuses: return StatusType.Balancer;
                default: return StatusType.Kitchen;
            }
        }

        /// <summary>
        /// Picks which of the order's three statuses is compared for a group; an unknown group
        /// compares the kitchen status.
        /// </summary>
        internal static string GetMatchStatus(
            string type, string kitchenStatus, string deliveryStatus, string balancerStatus)
        {
            switch (type)
            {
                case DeliveryStatuses: return deliveryStatus;
                case BalancerStatuses: return balancerStatus;
                default: return kitchenStatus;
            }
        }

        public static string Kind(string type)
        {
            switch (type)
            {
                case DeliveryStatuses: return "delivery";
                case BalancerStatuses: return "balancer";
                default: return "kitchen";
            }
        }
    }
}
