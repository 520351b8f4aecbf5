/*
 * Formats the pieces of text the order-list log writes: a shortened ID, a bracketed comma list,
 * and a placeholder for a missing value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.Arrivals.Services.OrderSelection
{
    /// <summary>
    /// Formats the pieces of an order the listing log refers to by.
    /// </summary>
    internal static class LogText
    {
        private const int ShortIdLength = 8;

        /// <summary>
        /// The first characters of an ID, without dashes - enough to tell one order from another
        /// in a log.
        /// </summary>
        public static string ShortId(Guid id)
        {
            // The "N" format gives 32 hex digits with no dashes, of which the first 8 are kept.
            return ShortId(id.ToString("N"));
        }

        public static string ShortId(string id)
        {
            // A null ID gives an empty result; dashes are removed before cutting, so a dashed GUID
            // string shortens the same way as its Guid.
            var hex = (id ?? string.Empty).Replace("-", string.Empty);
            return hex.Length > ShortIdLength ? hex.Substring(0, ShortIdLength) : hex;
        }

        public static string List(IEnumerable<string> values)
        {
            // A null sequence prints as "[]".
            return "[" + string.Join(",", values ?? Enumerable.Empty<string>()) + "]";
        }

        public static string Value(string value)
        {
            // Null and empty both print as "(none)".
            return string.IsNullOrEmpty(value) ? "(none)" : value;
        }
    }
}
