using Newtonsoft.Json;
using System;
using System.Linq;

namespace IMSExtentionLibrary
{
    public static class StringFunctions
    {
        /// <summary>
        /// Compares ignoring case; a null is never equal to a text.
        /// </summary>
        public static bool EqualsIgonoreCase(this string value, string other)
        {
            return value != null && value.Equals(other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Text that is not JSON of type T gives default(T) instead of throwing.
        /// </summary>
        public static T DeserializeObject<T>(this string value)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(value);
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        public static string SerializeObject(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// The first of the texts that is not empty, or the first text when all are.
        /// </summary>
        public static string Coalesce(this string value, params string[] others)
        {
            return new[] { value }.Concat(others).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? value;
        }
    }
}
