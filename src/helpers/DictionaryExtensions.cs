/*
 * Returns the value for key, or defaultValue (null unless given) when absent; the class constraint
 * permits that null default.
 */
using System.Collections;
using System.Collections.Generic;

namespace CalvaRia.Framework
{
    public static class DictionaryExtensions
    {
        public static U Get<T, U>(this IDictionary<T, U> dict, T key, U defaultValue = null)
            where U : class
        {
            return dict.TryGetValue(key, out U val) ? val : defaultValue;
        }
    }
}
