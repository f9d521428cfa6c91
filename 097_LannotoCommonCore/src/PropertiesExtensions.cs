using System.Collections.Generic;

namespace Lannoto.Common.Core
{
    /// <summary>
    /// Helpers for the property dictionaries that objects render themselves into for traces.
    /// </summary>
    public static class PropertiesExtensions
    {
        /// <summary>
        /// Sets props[key] only when value is not null, so unset optional values leave no entry.
        /// </summary>
        public static void AddOptional(this IDictionary<string, object> props, string key, object value)
        {
            if (value != null)
            {
                props[key] = value;
            }
        }
    }
}
