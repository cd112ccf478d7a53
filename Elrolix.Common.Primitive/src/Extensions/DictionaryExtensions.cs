/*
 * Typed lookups over string-keyed object dictionaries, plus read-with-default and get-or-add
 * helpers for any IDictionary.
 */
using System;
using System.Collections.Generic;

namespace Elrolix.Common.Primitive.Extensions
{
    public static class DictionaryExtensions
    {
        public static T GetValue<T>(this Dictionary<string, object> dictionary, string key)
        {
            if (!dictionary.TryGetValue(key, out object value))
            {
                throw new KeyNotFoundException($"Expected dictionary to have a {key}");
            }

            // The cast is not checked beforehand, so a stored value of another type throws
            // InvalidCastException, and a missing key throws KeyNotFoundException.
            return (T)value;
        }

        /// <summary>
        /// Returns false, with value left at default, for a null dictionary, a missing key, a null
        /// stored value, or a value that cannot be cast to T.
        /// </summary>
        public static bool TryGetValue<T>(this Dictionary<string, object> dictionary, string key, out T value)
        {
            value = default;

            try
            {
                if (dictionary is not null && dictionary.TryGetValue(key, out object itemValue) && itemValue != null)
                {
                    value = (T)itemValue;

                    return value != null;
                }

                return false;
            }
            catch (InvalidCastException)
            {
                return false;
            }
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
        {
            return dictionary.TryGetValue(key, out TValue value) ? value : defaultValue;
        }

        public static TValue GetOrAddValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> valueFactory)
        {
            if (dictionary.TryGetValue(key, out TValue value))
            {
                return value;
            }

            // The factory runs only on a miss, and its result is added and then returned.
            TValue newValue = valueFactory(key);

            dictionary.Add(key, newValue);

            return newValue;
        }
    }
}
