/*
 * General helpers used across the program: running actions over sequences, joining and searching
 * them, converting byte arrays to and from hex, and converting to and from Json.NET tokens.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace DraroNia.Portable.Extensions
{
    public static class Extensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }

        public static void AddRange(this IList list, IEnumerable items)
        {
            foreach (var item in items)
            {
                list.Add(item);
            }
        }

        /// <summary>
        /// The index of the first item that satisfies the predicate, or -1.
        /// </summary>
        public static int IndexOf<T>(this IEnumerable<T> items, Func<T, bool> predicate)
        {
            var i = 0;
            foreach (var item in items)
            {
                // Positions count items from zero, so for ["a","b","c"] and a predicate that
                // matches "c" it returns 2.
                if (predicate(item)) return i;
                i++;
            }
            return -1;
        }

        public static string ToStringIntersperse(this IEnumerable items, string separator)
            => string.Join(separator, items.Cast<object>());

        /// <summary>
        /// Runs the action and gives back the value, to put a side effect inside an expression.
        /// </summary>
        public static T InjectCode<T>(this T value, Action action)
        {
            action();
            return value;
        }

        /// <summary>
        /// Each byte gives two upper-case digits, so {10, 255} becomes "0AFF".
        /// </summary>
        public static string ToHexStringSpaceless(this byte[] bytes)
            => string.Concat(bytes.Select(b => b.ToString("X2")));

        public static byte[] FromHexString(this string hex)
        {
            // Spaces are removed first, so "0A FF" reads as two bytes.
            hex = (hex ?? string.Empty).Replace(" ", string.Empty);
            // Integer division drops an odd last digit: "0A1" gives one byte, 0x0A. A character
            // that is not a hex digit makes Convert.ToByte throw.
            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// Null becomes an empty object rather than a JSON null.
        /// </summary>
        public static JObject ToJObject(this object value) => value == null ? new JObject() : JObject.FromObject(value);

        public static T FromJToken<T>(this JToken token) => token.ToObject<T>();
    }
}
