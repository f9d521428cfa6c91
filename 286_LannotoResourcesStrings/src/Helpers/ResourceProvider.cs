using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace Lannoto.Resources.Strings.Helpers
{
    /// <summary>
    /// Provides localized resources for the Lannoto applications.
    /// </summary>
    public static class ResourceProvider
    {
        /// <summary>
        /// The dictionary of resource managers, one per resource type.
        /// </summary>
        private static readonly Dictionary<Type, ResourceManager> ResourceManagers =
            new Dictionary<Type, ResourceManager>();

        /// <summary>
        /// Gets the value of a resource code from a given type of resource,
        /// in the specified culture.
        /// </summary>
        /// <param name="resourceType">The type of resource.</param>
        /// <param name="resourceCode">The resource code.</param>
        /// <param name="culture">The culture of the resource, e.g. "en-GB".</param>
        /// <returns>Returns a localized string value describing the resource.</returns>
        public static string GetValue(Type resourceType, string resourceCode, CultureInfo culture)
        {
            try
            {
                ResourceManager resourceManager;
                // The dictionary is not locked, so concurrent first calls for the same type can
                // race on Add.
                if (!ResourceManagers.ContainsKey(resourceType))
                {
                    // The resource base name is the type's full name, looked up in this assembly
                    // only. The managers are cached per type and never evicted.
                    resourceManager = new ResourceManager(resourceType.FullName, Assembly.GetExecutingAssembly());
                    ResourceManagers.Add(resourceType, resourceManager);
                }
                else
                {
                    resourceManager = ResourceManagers[resourceType];
                }

                // GetString returns null when the key is missing. The key itself comes back only
                // when ArgumentException is thrown, for example on a null code.
                return resourceManager.GetString(resourceCode, culture);
            }
            catch (ArgumentException)
            {
                return resourceCode;
            }
        }

        /// <summary>
        /// Gets the value of a resource code from a given type of resource,
        /// in the specified culture.
        /// </summary>
        /// <param name="resourceType">The type of resource.</param>
        /// <param name="resourceCode">The resource code.</param>
        /// <param name="culture">The culture of the resource.</param>
        /// <returns>Returns a localized string value describing the resource.</returns>
        public static string GetValue(Type resourceType, string resourceCode, Culture culture)
        {
            var cultureStrings = new[] { "en-GB", "it-IT", "de-DE" };

            // Culture values index cultureStrings, so the enum order must match the array order.
            // Any value past the end, including a cast integer, falls back to English. A negative
            // value passes this check and makes the indexer throw IndexOutOfRangeException, which
            // the catch below does not handle.
            if (cultureStrings.Count() <= (int)culture)
            {
                culture = Culture.EnGb;
            }

            try
            {
                CultureInfo cultureInfo = new CultureInfo(cultureStrings[(int)culture]);
                return GetValue(resourceType, resourceCode, cultureInfo);
            }
            catch (ArgumentException)
            {
                return resourceCode;
            }
        }
    }

    /// <summary>
    /// The culture that the application runs in, which determines which resource values to display.
    /// </summary>
    public enum Culture
    {
        /// <summary>
        /// Values are positions in cultureStrings; do not reorder them or give them explicit
        /// numbers.
        /// </summary>
        EnGb,

        ItIt,

        DeDe
    }
}
