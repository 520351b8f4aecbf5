/*
 * Checks one value against a filter in Any, Show or Hide mode and builds the log text for a
 * rejected value. List membership is exact, and a null list counts as empty.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Arrivals.Models;

namespace Brarovo.Front.Api.Arrivals.Services.OrderSelection
{
    /// <summary>
    /// Разбор значений фильтра в трех режимах: Any — без проверки, Show — вхождение в список,
    /// Hide — отсутствие.
    /// </summary>
    internal static class FilterValues
    {
        public static bool Accepts(ValueFilter filter, string value)
        {
            if (filter == null || filter.Mode == FilterMode.Any)
            {
                return true;
            }

            // A null value is compared as an empty string. Example: Show ["a"] accepts "a" and
            // rejects null, while Hide ["a"] does the reverse. Show with a null list rejects
            // everything, and Hide with one accepts everything.
            var listed = Contains(filter.Values, value ?? string.Empty);
            return filter.Mode == FilterMode.Show ? listed : !listed;
        }

        /// <summary>Описание отказа фильтра для лога: значение и причина.</summary>
        public static string Describe(ValueFilter filter, string what, string value)
        {
            // The filter must be non-null. Any mode gets the same "not in" wording as Show.
            var head = what + " " + LogText.Value(value);
            return filter.Mode == FilterMode.Hide
                ? head + " hidden"
                : head + " not in " + LogText.List(filter.Values);
        }

        /// <summary>
        /// Точное членство значения в списке фильтра, без нормализации регистра и пробелов.
        /// </summary>
        public static bool Contains(List<string> values, string value)
        {
            return values != null && values.Contains(value);
        }
    }

    internal sealed class JsTypeErrorException : Exception
    {
        public JsTypeErrorException(string message) : base(message)
        {
        }
    }
}
