/*
 * Builds typed-factory component selectors that pick a component name from the factory method's
 * name and the storage medium of the backup location found for a Guid argument, optionally
 * renaming that name through a lookup table.
 */
using Lannoto.Common.Castle.Facilities.TypedFactory;
using Lannoto.Store.Contracts;
using Lannoto.Store.Services.Server.Config;
using Castle.Windsor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Lannoto.Store.Services.Server.IOC
{
    internal static class Utils
    {
        /// <summary>
        /// Returns null unless the call has exactly one Guid argument, a method name beginning with
        /// "Get" in any letter case, and a known backup location; e.g. GetReader with a location
        /// whose medium is M yields "Reader-M".
        /// </summary>
        private static string GetComponentNameForStoreIdMedium(IWindsorContainer container, MethodInfo method, object[] args)
        {
            string componentName = null;
            Guid[] guids = args.OfType<Guid>().ToArray();
            if (guids.Length == 1 && method.Name.StartsWith("Get", StringComparison.OrdinalIgnoreCase))
            {
                var configManager = container.Resolve<ConfigManager>();
                try
                {
                    if (configManager.TryGetBackupLocation(guids[0], out var location))
                    {
                        componentName = method.Name.Substring("Get".Length) + "-" + location.BackupLocationType.GetStorageMedium();
                    }
                }
                finally
                {
                    // Releasing in finally pairs with the Resolve above even when the lookup
                    // throws.
                    container.Release(configManager);
                }
            }
            return componentName;
        }

        public static CustomTypedFactoryComponentSelector ForStoreIdMedium(IWindsorContainer container)
        {
            return new CustomTypedFactoryComponentSelector((method, args) => GetComponentNameForStoreIdMedium(container, method, args));
        }

        public static CustomTypedFactoryComponentSelector ForStoreIdMediumMapped(
            IWindsorContainer container, IDictionary<string, string> mappedComponentNames)
        {
            return new CustomTypedFactoryComponentSelector((method, args) =>
            {
                string componentName = GetComponentNameForStoreIdMedium(container, method, args);
                // Names absent from the map pass through unchanged, and a null name is returned
                // without a lookup.
                if (componentName != null && mappedComponentNames.TryGetValue(componentName, out var mappedComponentName))
                {
                    componentName = mappedComponentName;
                }
                return componentName;
            });
        }
    }
}
