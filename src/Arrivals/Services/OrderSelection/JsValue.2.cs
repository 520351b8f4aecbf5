using System;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.Arrivals.Services.OrderSelection
{
    /// <summary>
    /// Аналог TypeError в JavaScript.
    /// </summary>
    internal sealed class JsTypeErrorException : Exception
    {
        public JsTypeErrorException(string message) : base(message) { }
    }

    /// <summary>
    /// Семантика значений JavaScript поверх JSON-токенов.
    /// </summary>
    internal static class JsValue
    {
        /// <summary>
        /// Characters that Trim strips from both ends; the default branch adds the whole block
        /// U+2000 to U+200A.
        /// </summary>
        private static bool IsJsWhiteSpace(char c)
        {
            switch (c)
            {
                case '\u0009':
                case '\u000A':
                case '\u000B':
                case '\u000C':
                case '\u000D':
                case '\u0020':
                case '\u00A0':
                case '\u1680':
                case '\u2028':
                case '\u2029':
                case '\u202F':
                case '\u205F':
                case '\u3000':
                case '\uFEFF':
                    return true;
                default:
                    return c >= '\u2000' && c <= '\u200A';
            }
        }
        /// <summary>
        /// Coarse categories for the equality methods; every token that is not a string, number or
        /// boolean, arrays included, is Object.
        /// </summary>
        private enum Kind { String, Number, Boolean, Object }

        /// <summary>
        /// Anchored decimal form: an optional sign, then digits with an optional fraction or a
        /// leading-dot fraction, then an optional exponent; "1.", ".5" and "-2e3" match, while "."
        /// and "1e" do not, and a hex literal fails because 'x' is not allowed.
        /// </summary>
        private static readonly Regex decimalLiteral = new Regex(
            @"^[+-]?([0-9]+\.?[0-9]*|\.[0-9]+)([eE][+-]?[0-9]+)?$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Отсутствие значения или явный null (аналог null или undefined).
        /// </summary>
        public static bool IsNullish(JToken token)
        {
            // A C# null stands for an absent value, so a missing property and an explicit JSON
            // null are treated alike.
            return token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined;
        }
        /// <summary>
        /// Аналог https://tc39.es/ecma262/#sec-toboolean
        /// </summary>
        public static bool IsTruthy(JToken token)
        {
            if (IsNullish(token))
                return false;

            switch (token.Type)
            {
                case JTokenType.Boolean:
                    return (bool)((JValue)token).Value;
                case JTokenType.Integer:
                case JTokenType.Float:

                    double v = ToDouble((JValue)token);
                    return v != 0.0 && !double.IsNaN(v);
                case JTokenType.String:

                    // Only the empty string is falsy; " " is truthy because no trimming happens
                    // here.
                    return ((string)((JValue)token).Value).Length > 0;
                default:
                    return true;   // объекты и массивы
            }
        }

        /// <summary>
        /// Аналог https://tc39.es/ecma262/#sec-lengthofarraylike
        /// </summary>
        public static int? Length(JToken token)
        {
            // Strings report their length in UTF-16 code units; objects, numbers and nullish
            // tokens have no length and get null.
            if (token is JArray arr)
                return arr.Count;
            if (token != null && token.Type == JTokenType.String)
                return ((string)((JValue)token).Value).Length;
            return null;
        }

        /// <summary>
        /// Аналог непустого длинного контейнера
        /// </summary>
        public static bool HasLength(JToken token)
        {
            // An empty array is truthy but has length 0, and a number has no length, so [] and 5
            // give false while "a" and [0] give true.
            return IsTruthy(token) && (Length(token) ?? 0) != 0;
        }

        /// <summary>
        /// `===`; в семантике интересующих нас строковых полей `null` не значит `""`.
        /// </summary>
        public static bool StrictEquals(JToken token, string text)
        {
            // No coercion: the numeric token 5 never equals "5", and a null token is never equal
            // to any text, not even null text.
            return token != null && token.Type == JTokenType.String
                && string.Equals((string)((JValue)token).Value, text, StringComparison.Ordinal);
        }

        /// <summary>
        /// Аналог https://tc39.es/ecma262/#sec-tostring
        /// </summary>
        public static string ToJsString(JToken token)
        {
            // A C# null is reported as "undefined", while a JSON null becomes "null".
            if (token == null || token.Type == JTokenType.Undefined)
                return "undefined";

            switch (token.Type)
            {
                case JTokenType.Null:
                    return "null";
                case JTokenType.String:
                    return (string)((JValue)token).Value;
                case JTokenType.Boolean:
                    return (bool)((JValue)token).Value ? "true" : "false";
                case JTokenType.Integer:
                case JTokenType.Float:
                    return NumberToString((JValue)token);
                case JTokenType.Array:
                    // Elements are joined with commas and nullish elements become empty, so
                    // [1,null,"a"] gives "1,,a"; nested arrays recurse and are flattened into the
                    // same comma list.
                    var sb = new StringBuilder();
                    bool first = true;
                    foreach (JToken element in (JArray)token)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        if (!IsNullish(element))
                            sb.Append(ToJsString(element));
                    }
                    return sb.ToString();
                case JTokenType.Object:
                    return "[object Object]";
                default:
                    // Other token types fall back to their compact JSON text.
                    return token.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// Аналог строка.trim()
        /// </summary>
        public static string Trim(string text)
        {
            // Two indexes move inward from both ends; for a string made only of whitespace they
            // meet and the result is empty. text must not be null.
            int start = 0;
            int end = text.Length;
            while (start < end && IsJsWhiteSpace(text[start]))
                start++;
            while (end > start && IsJsWhiteSpace(text[end - 1]))
                end--;
            return text.Substring(start, end - start);
        }

        /// <summary>
        /// Аналог токен.toLowerCase() - только для строковых значений
        /// </summary>
        public static string ToLowerCase(JToken token)
        {
            // A non-string token throws with its type name, e.g. "integer"; the invariant culture
            // keeps the result independent of the thread culture.
            if (token == null || token.Type != JTokenType.String)
                throw new JsTypeErrorException("toLowerCase is not a function on " + TypeName(token));
            return ((string)((JValue)token).Value).ToLowerInvariant();
        }
        
        /// <summary>
        /// Аналог строка.toLowerCase()
        /// </summary>
        public static string ToLowerCase(string text)
        {
            // A null string is treated like calling the method on null or undefined.
            if (text == null)
                throw new JsTypeErrorException("toLowerCase is not a function on null or undefined");
            return text.ToLowerInvariant();
        }

        /// <summary>
        /// Аналог массив.some
        /// </summary>
        public static JArray AsArrayForSome(JToken token)
        {
            // Only arrays pass; strings and objects throw, because they have no some method.
            if (token is JArray arr)
                return arr;
            throw new JsTypeErrorException("some is not a function on " + TypeName(token));
        }

        /// <summary>
        /// Аналог Array.from
        /// </summary>
        public static System.Collections.Generic.List<JToken> ArrayFrom(JToken token)
        {
            // Arrays are copied into a new list holding the same element tokens. Strings are split
            // by code point, so a surrogate pair stays one element and a lone surrogate becomes
            // its own element. Any other token yields an empty list.
            var result = new System.Collections.Generic.List<JToken>();
            if (token is JArray arr)
            {
                result.AddRange(arr);
                return result;
            }
            if (token != null && token.Type == JTokenType.String)
            {
                string text = (string)((JValue)token).Value;
                for (int i = 0; i < text.Length; i++)
                {
                    int size = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])
                        ? 2 : 1;
                    result.Add(new JValue(text.Substring(i, size)));
                    // Together with the loop's own increment, this moves i past the whole pair
                    // when size is 2.
                    i += size - 1;
                }
            }
            return result;
        }

        /// <summary>
        /// Аналог ==
        /// </summary>
        public static bool LooseEquals(JToken a, JToken b)
        {
            // Null and undefined equal each other but nothing else, so 0 == null and "" == null
            // are false.
            bool aNull = IsNullish(a);
            bool bNull = IsNullish(b);
            if (aNull | bNull)
                return aNull && bNull;

            Kind aKind = KindOf(a);
            Kind bKind = KindOf(b);

            if (aKind == bKind)
            {
                switch (aKind)
                {
                    case Kind.String:
                        return string.Equals((string)((JValue)a).Value, (string)((JValue)b).Value, StringComparison.Ordinal);
                    case Kind.Number:
                        return ToDouble((JValue)a) == ToDouble((JValue)b);
                    case Kind.Boolean:
                        return (bool)((JValue)a).Value == (bool)((JValue)b).Value;
                    default:
                        // Objects and arrays fall back to == on the token references.
                        return a == b;
                }
            }
            // типы различаются
            if (aKind == Kind.Boolean)
                return LooseEquals(new JValue((bool)((JValue)a).Value ? 1L : 0L), b);
            // A boolean on either side becomes 1 or 0 and the comparison runs again; true == "1"
            // becomes 1 == "1", which then takes the number/string branch and returns true.
            if (bKind == Kind.Boolean)
                return LooseEquals(a, new JValue((bool)((JValue)b).Value ? 1L : 0L));
            // The string is trimmed and parsed, so 12 == " 12 " is true, while "abc" parses to NaN
            // and never matches.
            if (aKind == Kind.Number && bKind == Kind.String)
                return ToDouble((JValue)a) == StringToNumber((string)((JValue)b).Value);
            if (aKind == Kind.String && bKind == Kind.Number)
                return StringToNumber((string)((JValue)a).Value) == ToDouble((JValue)b);
            // An object or array is converted with ToJsString and compared again, so [1,2] ==
            // "1,2" is true. Because booleans are converted first, [1] == true becomes "1" == 1.
            if (aKind == Kind.Object)
                return LooseEquals(new JValue(ToJsString(a)), b);
            // Reaching this line means b is the object: a can only be a string or number here, and
            // those pairs were handled above.
            return LooseEquals(a, new JValue(ToJsString(b)));
        }

        /// <summary>
        /// Аналог == для строк
        /// </summary>
        public static bool LooseEquals(JToken a, string b)
            => LooseEquals(a, b == null ? null : (JToken)new JValue(b));

        /// <summary>
        /// Аналог https://tc39.es/ecma262/#sec-samevaluezero
        /// </summary>
        public static bool SameValueZero(JToken a, JToken b)
        {
            // No type conversion takes place, but NaN equals NaN and 0 equals -0. An integer 1 and
            // a float 1.0 are both Number kind, so they match.
            bool aNull = IsNullish(a);
            bool bNull = IsNullish(b);
            if (aNull | bNull)
                return aNull && bNull;

            Kind kind = KindOf(a);
            if (kind != KindOf(b))
                return false;

            switch (kind)
            {
                case Kind.String:
                    return string.Equals((string)((JValue)a).Value, (string)((JValue)b).Value, StringComparison.Ordinal);
                case Kind.Number:

                    double x = ToDouble((JValue)a);
                    double y = ToDouble((JValue)b);
                    return x == y || (double.IsNaN(x) && double.IsNaN(y));
                case Kind.Boolean:
                    return (bool)((JValue)a).Value == (bool)((JValue)b).Value;
                default:
                    return a == b;
            }
        }

        /// <summary>
        /// Аналог например списки.includes(токен)
        /// </summary>
        public static bool Includes(JToken container, string value)
        {
            if (container is JArray arr)
            {
                // A null value becomes a C# null, which SameValueZero matches only against nullish
                // elements.
                JValue valueToken = value == null ? null : new JValue(value);
                foreach (JToken element in arr)
                {
                    if (SameValueZero(element, valueToken))
                        return true;
                }
                return false;
            }
            if (container != null && container.Type == JTokenType.String)
                return ((string)((JValue)container).Value).Contains(value ?? "null");
            throw new JsTypeErrorException("includes is not a function on " + TypeName(container));
        }

        /// <summary>
        /// Аналог https://tc39.es/ecma262/#sec-stringtonumber
        /// </summary>
        public static double StringToNumber(string text)
        {
            // Empty or whitespace-only text gives 0. A prefix needs at least one digit after it,
            // so a bare "0x" goes on to the regex, fails and gives NaN. A signed prefix such as
            // "-0x10" also ends up as NaN.
            string trimmed = Trim(text);
            if (trimmed.Length == 0)
                return 0.0;

            // only 0x/0o/0b для hex/octal/binary.
            if (trimmed.Length > 2 && trimmed[0] == '0')
            {
                int radix = 0;

                switch (trimmed[1])
                {
                    case 'x':
                    case 'X':
                        radix = 16;
                        break;
                    case 'o':
                    case 'O':
                        radix = 8;
                        break;
                    case 'b':
                    case 'B':
                        radix = 2;
                        break;
                }

                if (radix != 0)
                    return ParseRadix(trimmed.Substring(2), radix);
            }

            // The comparison is case-sensitive, so "infinity" later fails the regex and gives NaN.
            if (trimmed == "Infinity" || trimmed == "+Infinity")
                return double.PositiveInfinity;
            if (trimmed == "-Infinity")
                return double.NegativeInfinity;

            // Strict StrDecimalLiteral (точно никаких hexdecimal)
            if (!decimalLiteral.IsMatch(trimmed))
                return double.NaN;
            try
            {
                // The regex has already fixed the form, so only overflow can fail here; "1e400"
                // then becomes an infinity with the literal's sign.
                return double.Parse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
                return trimmed[0] == '-' ? double.NegativeInfinity : double.PositiveInfinity;
            }
        }

        /// <summary>
        /// Разбор цифр целого литерала в заданной системе счисления (hex/octal/binary).
        /// </summary>
        private static double ParseRadix(string digits, int radix)
        {
            // The value builds up in a double, so long hex strings lose precision instead of
            // overflowing; "ff" at radix 16 gives 15*16+15 = 255, and an '8' in octal gives NaN.
            double result = 0.0;
            foreach (char c in digits)
            {
                int digit;
                if (c >= '0' && c <= '9')
                    digit = c - '0';
                else if (c >= 'a' && c <= 'f')
                    digit = c - 'a' + 10;
                else if (c >= 'A' && c <= 'F')
                    digit = c - 'A' + 10;
                else
                    return double.NaN;

                if (digit >= radix)
                    return double.NaN;
                result = result * radix + digit;
            }
            return result;
        }

        /// <summary>
        /// string / number / boolean / object
        /// </summary>
        private static Kind KindOf(JToken token)
        {
            // Callers must exclude C# null first, as LooseEquals and SameValueZero do with their
            // nullish check.
            switch (token.Type)
            {
                case JTokenType.String:
                    return Kind.String;
                case JTokenType.Integer:
                case JTokenType.Float:
                    return Kind.Number;
                case JTokenType.Boolean:
                    return Kind.Boolean;
                default:
                    return Kind.Object;
            }
        }

        /// <summary>
        /// Used only in error messages; a JObject reads "object", a JArray "array" and a C# null
        /// "undefined".
        /// </summary>
        private static string TypeName(JToken token)
        {
            if (token == null)
                return "undefined";
            return token.Type == JTokenType.Null ? "null" : token.Type.ToString().ToLowerInvariant();
        }

        // Number
        private static double ToDouble(JValue value)
        {
            // Switches on the CLR value the token stores, with BigInteger for integers outside the
            // long range; integers above 2^53 can lose precision.
            switch (value.Value)
            {
                case long l:
                    return l;
                case int i:
                    return i;
                case double d:
                    return d;
                case BigInteger z:
                    return (double)z;
                case decimal m:
                    return (double)m;
                default:
                    return Convert.ToDouble(value.Value, CultureInfo.InvariantCulture);
            }
        }
        
        private static string NumberToString(JValue value)
        {
            // Values stored as integers are printed exactly, without going through double.
            if (value.Value is BigInteger || value.Value is long || value.Value is int)
                return Convert.ToString(value.Value, CultureInfo.InvariantCulture);
            double d = ToDouble(value);
            if (double.IsNaN(d)) return "NaN";
            if (double.IsPositiveInfinity(d)) return "Infinity";
            if (double.IsNegativeInfinity(d)) return "-Infinity";
            // Also turns -0 into "0".
            if (d == 0.0) return "0";
            // Whole values below 1e21 are printed without an exponent, so a float 1e20 gives
            // "100000000000000000000".
            if (d == Math.Floor(d) && Math.Abs(d) < 1e21)
                return d.ToString("F0", CultureInfo.InvariantCulture);

            // экспоненциальная запись без ведущих нулей в показателе - {mantissa}e{±}{digits}
            string shortest = d.ToString("R", CultureInfo.InvariantCulture);
            // The "R" format gives the shortest round-trip form, such as "1.5E-07" or "1E+21";
            // with no 'E' the plain decimal, e.g. "0.25", is returned as is.
            int index = shortest.IndexOf('E');
            if (index < 0)
                return shortest;
            string mantissa = shortest.Substring(0, index);
            // JavaScript prints exponents down to -6 in full, e.g. "1.5E-06" gives "0.0000015".
            int power = int.Parse(shortest.Substring(index + 1), CultureInfo.InvariantCulture);
            // The sign stays in front: "-2.5E-05" has power -5 and gives "-0." + "0000" + "25" =
            // "-0.000025".
            if (power < 0 && power >= -6)
                return (mantissa.StartsWith("-") ? "-0." : "0.") + new string('0', -power - 1) + mantissa.TrimStart('-').Replace(".", "");
            string sign = shortest[index + 1] == '-' ? "-" : "+";
            // The exponent loses its leading zeros and is lowercased: "1.5E-07" becomes "1.5e-7"
            // and "1E+21" becomes "1e+21".
            string digits = shortest.Substring(index + 2).TrimStart('0');
            return mantissa + "e" + sign + (digits.Length == 0 ? "0" : digits);
        }
    }
}
