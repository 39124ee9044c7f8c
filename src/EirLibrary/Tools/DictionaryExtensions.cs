using System.Collections.Generic;

namespace EirLibrary.Tools
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Retrieves the value from the dictionary or the default value if TKey is not found.
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="dic"></param>
        /// <param name="key"></param>
        /// <param name="defaultValue">The value to return if not found</param>
        /// <returns></returns>
        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dic, TKey key, TValue defaultValue)
        {
            TValue value;

            return dic.TryGetValue(key, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Retrieves the value from the dictionary or the default value of TValue if TKey is not found.
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="dic"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dic, TKey key)
        {
            TValue value;

            return dic.TryGetValue(key, out value) ? value : default(TValue);
        }

        /// <summary>
        /// Attempts to get the value associated with the specified key from the System.Collections.Generic.Dictionary<Tkey, Tvalue>
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="dic"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static TValue? TryGetValue<TKey, TValue>(this Dictionary<TKey, TValue> dic, TKey key) where TValue : struct
        {
            TValue value;
            return dic.TryGetValue(key, out value) ? value : (TValue?)null;
        }
    }
}
