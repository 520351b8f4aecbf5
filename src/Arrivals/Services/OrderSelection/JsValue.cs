/*
 * Mimics JavaScript value rules over Newtonsoft JSON tokens so order-selection rules give the same
 * answers a script would: truthiness, .length, ===, ==, SameValueZero, includes(), String() and
 * Number(). Every check on a token first settles the nullish case (a C# null, JSON null or
 * Undefined token), then switches on the token type and unwraps the JValue. Number() of text goes
 * through Trim, a radix-prefix branch and a decimal regex, while String() of a number goes through
 * NumberToString. Where JavaScript would throw a TypeError (toLowerCase, some or includes on the
 * wrong type), a JsTypeErrorException is thrown instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.Arrivals.Services.OrderSelection
{
    /// <summary>
    /// JavaScript semantics of equality, truthiness and conversion to text, applied to JSON
    /// tokens - here the semantics is restored in one place.
    /// </summary>
    internal static class JsValue
    {
        /// <summary>
        /// Only these characters are JavaScript white space. <see cref="char.IsWhiteSpace(char)"/>
        /// also counts NEL (0x85), which is not one of them.
        /// </summary>
        private static bool IsJsWhiteSpace(char c)
        {
            // The explicit cases cover the control characters, no-break space, the line and
            // paragraph separators and the byte-order mark; the default range adds the typographic
            // spaces U+2000 to U+200A, so Trim and StringToNumber strip exactly this set.
            switch (c)
            {
                case '\t': case '\n': case '\u000B': case '\u000C': case '\r': case ' ':
                case '\u00A0': case '\u1680': case '\u2028': case '\u2029': case '\u202F':
                case '\u205F': case '\u3000': case '\uFEFF':
                    return true;
                default:
                    return c >= 0x2000 && c <= 0x200A;
            }
        }

        /// <summary>
        /// JSON null, JS null and JS undefined - a field that never came in a message is all three.
        /// </summary>
        public static bool IsNullish(JToken token) => token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined;

        /// <summary>
        /// false, number 0, empty and NaN, null and undefined; everything else, and every object -
        /// empty or not - is true.
        /// </summary>
        public static bool IsTruthy(JToken token)
        {
            // Settling the nullish case first means every cast to JValue below works on a real
            // value.
            if (IsNullish(token))
            {
                return false;
            }

            switch (token.Type)
            {
                case JTokenType.Boolean:
                    return (bool)((JValue)token).Value;
                // Both zeros and NaN are false: -0 != 0 is false in double arithmetic, so one test
                // covers both zeros, but NaN != 0 is true and needs its own check.
                case JTokenType.Integer:
                case JTokenType.Float:
                    var number = ToDouble((JValue)token);
                    return number != 0 && !double.IsNaN(number);
                case JTokenType.String:
                    // Any non-empty string is true, even one made only of spaces or "0".
                    return ((string)((JValue)token).Value).Length > 0;
                default:
                    return true;
            }
        }

        /// <summary>
        /// .length of an array or a string, null for anything else. Never .Count:
        /// on an object that is the number of its own properties.
        /// </summary>
        public static int? Length(JToken token)
        {
            if (token is JArray array)
            {
                return array.Count;
            }

            // A string's length counts UTF-16 code units as JavaScript does, so a surrogate pair
            // counts as 2; numbers, booleans and objects give null, which makes HasLength false
            // for them.
            return token != null && token.Type == JTokenType.String ? ((string)((JValue)token).Value).Length : (int?)null;
        }

        /// <summary>
        /// .length > 0 with the undefined case already settled.
        /// </summary>
        public static bool HasLength(JToken token) => IsTruthy(token) && Length(token) > 0;

        /// <summary>
        /// === against a string: equal only when the token is a string with identical contents.
        /// </summary>
        public static bool StrictEquals(JToken token, string text)
        {
            // Ordinal comparison, with no culture or case folding; a number token never equals its
            // text, so 1 === "1" is false.
            return token != null && token.Type == JTokenType.String && string.Equals((string)((JValue)token).Value, text, StringComparison.Ordinal);
        }

        /// <summary>
        /// How JavaScript converts a value to text - String() and concatenation with a string:
        ///  - null and undefined print as "null" and "undefined", not as an empty string;
        ///  - numbers follow Number::toString;
        ///  - arrays are joined with commas, their elements converted the same way;
        ///  - plain objects print as "[object Object]".
        /// </summary>
        public static string ToJsString(JToken token)
        {
            // A C# null stands for a property that is absent, which JavaScript reads as undefined.
            if (token == null || token.Type == JTokenType.Undefined)
            {
                return "undefined";
            }

            switch (token.Type)
            {
                case JTokenType.Null:
                    return "null";
                case JTokenType.String:
                    return (string)((JValue)token).Value;
                case JTokenType.Boolean:
                    // .NET's "True" is not what a script reads back.
                    return (bool)((JValue)token).Value ? "true" : "false";
                case JTokenType.Integer:
                case JTokenType.Float:
                    return NumberToString((JValue)token);
                case JTokenType.Array:
                    // The default Array.prototype.join separator and its handling: a null or
                    // undefined element contributes an empty string.
                    var builder = new StringBuilder();
                    var first = true;
                    // Example: ["a", null, 1] gives "a", then "," with nothing for null, then
                    // ",1", so the result is "a,,1"; nested arrays flatten the same way through
                    // the recursive call.
                    foreach (var item in (JArray)token)
                    {
                        if (!first)
                        {
                            builder.Append(',');
                        }

                        first = false;
                        if (!IsNullish(item))
                        {
                            builder.Append(ToJsString(item));
                        }
                    }

                    return builder.ToString();
                case JTokenType.Object:
                    return "[object Object]";
                default:
                    // Any other token type falls back to Newtonsoft's compact JSON text.
                    return token.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// Moves two indices inward past JS white space and cuts once; an all-white-space string
        /// gives an empty string, which StringToNumber reads as 0.
        /// </summary>
        public static string Trim(string text)
        {
            var start = 0;
            var end = text.Length;
            while (start < end && IsJsWhiteSpace(text[start]))
            {
                start++;
            }

            while (end > start && IsJsWhiteSpace(text[end - 1]))
            {
                end--;
            }

            return text.Substring(start, end - start);
        }

        /// <summary>
        /// toLowerCase() of a token that is, or may be, not a string - anything but a string throws.
        /// </summary>
        public static string ToLowerCase(JToken token)
        {
            if (token == null || token.Type != JTokenType.String)
            {
                throw new JsTypeErrorException("toLowerCase is not a function on " + TypeName(token));
            }

            // The invariant mapping keeps the result independent of the machine's culture.
            return ((string)((JValue)token).Value).ToLowerInvariant();
        }

        /// <summary>
        /// toLowerCase() of a string the script already holds as a string, where a null would
        /// throw.
        /// </summary>
        public static string ToLowerCase(string text)
        {
            if (text == null)
            {
                throw new JsTypeErrorException("toLowerCase is not a function on null or undefined");
            }

            return text.ToLowerInvariant();
        }

        /// <summary>
        /// .some() is defined on Array.prototype only - anything but an array throws.
        /// </summary>
        public static JArray AsArrayForSome(JToken token)
        {
            if (token is JArray array)
            {
                return array;
            }

            throw new JsTypeErrorException("some is not a function on " + TypeName(token));
        }

        /// <summary>
        /// Array.from() of an array is a new array with the same elements; of a string it is one
        /// element per character, a surrogate pair kept together. Appending to the return value
        /// never changes the token that supplied it.
        /// </summary>
        public static List<JToken> ArrayFrom(JToken token)
        {
            var array = new List<JToken>();
            if (token is JArray jArray)
            {
                // The new list holds the same element tokens but is its own list, so adding to it
                // leaves the source array's count alone.
                array.AddRange(jArray);
                return array;
            }

            if (token != null && token.Type == JTokenType.String)
            {
                var text = (string)((JValue)token).Value;
                for (var i = 0; i < text.Length; i++)
                {
                    // A high surrogate followed by a low one gives units = 2 and the increment
                    // below skips the second unit; a lone surrogate becomes an element of its own.
                    var units = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]) ? 2 : 1;
                    array.Add(new JValue(text.Substring(i, units)));
                    i += units - 1;
                }
            }

            return array;
        }

        /// <summary>
        /// == with the exceptions that actually occur: null == undefined, string == number,
        /// boolean == anything and number == a numeric string. Two objects are equal only when
        /// they are the same object, never by content.
        /// </summary>
        public static bool LooseEquals(JToken a, JToken b)
        {
            // null == undefined is true, but neither equals anything else, not even 0, false or
            // "".
            var aNull = IsNullish(a);
            var bNull = IsNullish(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }

            var aKind = KindOf(a);
            var bKind = KindOf(b);
            // Same kind: compare by value with no conversion; NaN on either side makes the number
            // case false.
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
                        // JSON tokens are equal only when they are the same object.
                        return ReferenceEquals(a, b);
                }
            }

            // The abstract equality algorithm (ECMA-262 7.2.14) converts a boolean operand to a
            // number before any other comparison - true == "1" is true.
            if (aKind == Kind.Boolean)
            {
                // Example: true == "1" becomes 1 == "1", then the number/string branch gives 1 ==
                // StringToNumber("1") = 1, so true; false == "" becomes 0 == "" and is true as
                // well.
                return LooseEquals(new JValue(((bool)((JValue)a).Value) ? 1 : 0), b);
            }

            if (bKind == Kind.Boolean)
            {
                return LooseEquals(a, new JValue(((bool)((JValue)b).Value) ? 1 : 0));
            }

            // Example: 10 == " 10 " trims to "10" and is true; 0 == "" is true since empty text
            // converts to 0.
            if (aKind == Kind.Number && bKind == Kind.String)
            {
                return ToDouble((JValue)a) == StringToNumber((string)((JValue)b).Value);
            }

            // After this pair of checks the kinds differ and neither is boolean, so exactly one
            // side is an array or object; it is turned into its String() text and compared again,
            // e.g. [1,2] == "1,2" is true and [] == 0 becomes "" == 0, which is true.
            if (aKind == Kind.String && bKind == Kind.Number)
            {
                return StringToNumber((string)((JValue)a).Value) == ToDouble((JValue)b);
            }

            // An object or array is compared by its text form.
            return aKind == Kind.Object
                ? LooseEquals(new JValue(ToJsString(a)), b)
                : LooseEquals(a, new JValue(ToJsString(b)));
        }

        /// <summary>
        /// A null string is treated as undefined, so it equals only a nullish token.
        /// </summary>
        public static bool LooseEquals(JToken a, string b) => LooseEquals(a, b == null ? null : new JValue(b));

        /// <summary>
        /// SameValueZero - what Array.prototype.includes() and Set membership use: NaN is included
        /// and 0 equals -0, which == and === both disagree with. Null and undefined are equal.
        /// </summary>
        public static bool SameValueZero(JToken a, JToken b)
        {
            var aNull = IsNullish(a);
            var bNull = IsNullish(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }

            var kind = KindOf(a);
            // No conversion across kinds: "1" and 1 are different here.
            if (kind != KindOf(b))
            {
                return false;
            }

            switch (kind)
            {
                case Kind.String:
                    return string.Equals((string)((JValue)a).Value, (string)((JValue)b).Value, StringComparison.Ordinal);
                case Kind.Number:
                    var x = ToDouble((JValue)a);
                    var y = ToDouble((JValue)b);
                    // Example: NaN matches NaN through the second test, and 0 matches -0 because
                    // double == treats the two zeros as equal.
                    return x == y || double.IsNaN(x) && double.IsNaN(y);
                case Kind.Boolean:
                    return (bool)((JValue)a).Value == (bool)((JValue)b).Value;
                default:
                    return ReferenceEquals(a, b);
            }
        }

        /// <summary>
        /// includes() of an array or a string. On a string a null <paramref name="value"/> is
        /// searched as "null"; on anything that is not an array or a string it throws.
        /// </summary>
        public static bool Includes(JToken container, string value)
        {
            if (container is JArray array)
            {
                // A null value becomes a C# null needle, so it matches null and undefined
                // elements.
                var needle = value == null ? (JToken)null : new JValue(value);
                foreach (var item in array)
                {
                    if (SameValueZero(item, needle))
                    {
                        return true;
                    }
                }

                return false;
            }

            if (container != null && container.Type == JTokenType.String)
            {
                // Ordinal substring search; an empty value is found in any string, since IndexOf
                // returns 0 for it.
                return ((string)((JValue)container).Value).IndexOf(value ?? "null", StringComparison.Ordinal) >= 0;
            }

            throw new JsTypeErrorException("includes is not a function on " + TypeName(container));
        }

        /// <summary>
        /// Number() of a string - an all-whitespace string is 0, "0x", "0o" and "0b" prefixes
        /// select a radix, "Infinity" is infinite and anything else malformed is NaN.
        /// </summary>
        public static double StringToNumber(string text)
        {
            var value = Trim(text);
            if (value.Length == 0)
            {
                return 0;
            }

            // Length above 2 guarantees at least one digit after a prefix; a bare "0x" fails the
            // decimal regex below and gives NaN, and so does a signed prefix such as "-0x10".
            if (value.Length > 2 && value[0] == '0')
            {
                var radix = 0;
                switch (value[1])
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
                {
                    // Example: "  0x1F " trims to "0x1F", radix 16, digits "1F" give 1 * 16 + 15 =
                    // 31.
                    return ParseRadix(value.Substring(2), radix);
                }
            }

            if (value == "Infinity" || value == "+Infinity")
            {
                return double.PositiveInfinity;
            }

            if (value == "-Infinity")
            {
                return double.NegativeInfinity;
            }

            // The regex rejects what double.Parse would otherwise accept, such as thousands
            // separators, currency signs or other white space.
            if (!decimalLiteral.IsMatch(value))
            {
                return double.NaN;
            }

            try
            {
                return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
                // When the parse reports overflow, the sign of the literal picks the infinity,
                // e.g. "-1e999" gives -Infinity.
                return value[0] == '-' ? double.NegativeInfinity : double.PositiveInfinity;
            }
        }

        /// <summary>
        /// Accumulates digits from left to right; a character that is not a hex digit, or a digit
        /// not below the radix, makes the whole result NaN. Example: "17" in radix 8 gives 1 * 8 +
        /// 7 = 15, and "102" in radix 2 gives NaN at the 2.
        /// </summary>
        private static double ParseRadix(string digits, int radix)
        {
            var value = 0.0;
            foreach (var c in digits)
            {
                int digit;
                if (c >= '0' && c <= '9')
                {
                    digit = c - '0';
                }
                else if (c >= 'a' && c <= 'f')
                {
                    digit = c - 'a' + 10;
                }
                else if (c >= 'A' && c <= 'F')
                {
                    digit = c - 'A' + 10;
                }
                else
                {
                    return double.NaN;
                }

                if (digit >= radix)
                {
                    return double.NaN;
                }

                value = value * radix + digit;
            }

            return value;
        }

        /// <summary>
        /// No nullish member: callers settle null and undefined before asking for a kind.
        /// </summary>
        private enum Kind
        {
            String,
            Number,
            Boolean,
            Object
        }

        /// <summary>
        /// A token is a primitive or it is not; Null and Undefined never reach here.
        /// </summary>
        private static Kind KindOf(JToken token)
        {
            // Arrays, objects and every other non-primitive token type all count as Object, which
            // == and SameValueZero compare only by reference.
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
        /// For a TypeError - the name of the token's type.
        /// </summary>
        private static string TypeName(JToken token)
        {
            if (token == null)
            {
                return "undefined";
            }

            // The JTokenType name lower-cased, e.g. Array gives "array" and Integer gives
            // "integer".
            return token.Type == JTokenType.Null ? "null" : token.Type.ToString().ToLowerInvariant();
        }

        private static double ToDouble(JValue value)
        {
            // Unboxes the numeric types a JValue can hold directly; any other value goes through
            // Convert with the invariant culture.
            switch (value.Value)
            {
                case long l:
                    return l;
                case int i:
                    return i;
                case double d:
                    return d;
                case BigInteger big:
                    return (double)big;
                case decimal dec:
                    return (double)dec;
                default:
                    return Convert.ToDouble(value.Value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Number::toString (ECMA-262 6.1.6.1.20).
        /// </summary>
        private static string NumberToString(JValue value)
        {
            // An integer published as an arbitrary-precision or 64-bit token is exact - no
            // rounding to a double decides its text.
            if (value.Value is BigInteger || value.Value is long || value.Value is int)
            {
                // Example: a long of 9007199254740993 prints all its digits, which a conversion to
                // double would round.
                return Convert.ToString(value.Value, CultureInfo.InvariantCulture);
            }

            var number = ToDouble(value);
            if (double.IsNaN(number))
            {
                return "NaN";
            }

            if (double.IsPositiveInfinity(number))
            {
                return "Infinity";
            }

            if (double.IsNegativeInfinity(number))
            {
                return "-Infinity";
            }

            // Both zeros print as "0", as JavaScript prints -0.
            if (number == 0)
            {
                return "0";
            }

            // Whole numbers below 1e21 print in full with no exponent, e.g. 1e20 gives
            // "100000000000000000000".
            if (number == Math.Floor(number) && Math.Abs(number) < 1e21)
            {
                return number.ToString("F0", CultureInfo.InvariantCulture);
            }

            // "R" gives text that parses back to the same double, e.g. 0.1 gives "0.1"; only very
            // small or very large values come out with an exponent.
            var raw = number.ToString("R", CultureInfo.InvariantCulture);
            var exponent = raw.IndexOf('E');
            if (exponent < 0)
            {
                return raw;
            }

            // .NET pads the exponent with zeros - JavaScript does not.
            var mantissa = raw.Substring(0, exponent);
            // JavaScript prints exponents down to -6 in full, e.g. "1.5E-06" gives "0.0000015".
            var power = int.Parse(raw.Substring(exponent + 1), CultureInfo.InvariantCulture);
            if (power < 0 && power >= -6)
            {
                return (mantissa.StartsWith("-") ? "-0." : "0.") + new string('0', -power - 1) + mantissa.TrimStart('-').Replace(".", "");
            }
            // Example: "1E-07" gives mantissa "1", sign "-", digits "7", so "1e-7"; "1E+21" gives
            // "1e+21".
            var sign = raw[exponent + 1] == '-' ? "-" : "+";
            var digits = raw.Substring(exponent + 2).TrimStart('0');
            return mantissa + "e" + sign + (digits.Length == 0 ? "0" : digits);
        }

        /// <summary>
        /// Number() decimal: optional sign, digits, an optional fraction and exponent - no
        /// digit separators.
        /// </summary>
        private static readonly Regex decimalLiteral = new Regex(
            @"^[+-]?([0-9]+\.?[0-9]*|\.[0-9]+)([eE][+-]?[0-9]+)?$",
            RegexOptions.CultureInvariant);
    }
}
