/*
 * Builds the component selectors that the typed factories use to choose an implementation from an
 * enum value read off a factory argument: a BackupLocation's type, an IStore's medium, or a
 * BackupLocation's type converted to a medium.
 */
using System.Collections.Generic;
using System.Reflection;
using Lannoto.Common.Castle.Facilities.TypedFactory;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Foundation.Contracts;

namespace Lannoto.Store.Foundation.Providers.IOC
{
	/// <summary>
	/// Castle IOC utilities.
	/// </summary>
	public static class IOCUtils
	{
		public static CustomTypedFactoryComponentSelector ForBackupLocation()
		{
			return CustomTypedFactoryComponentSelector.ForEnum<BackupLocation, BackupLocationType>(
				arg => arg.BackupLocationType);
		}

		public static CustomTypedFactoryComponentSelector ForStore()
		{
			return CustomTypedFactoryComponentSelector.ForEnum<IStore, StorageMedium>(
				arg => arg.StorageMedium);
		}

		public static CustomTypedFactoryComponentSelector ForBackupLocationMedium()
		{
			return CustomTypedFactoryComponentSelector.ForEnum<BackupLocation, StorageMedium>(
				arg => arg.BackupLocationType.GetStorageMedium());
		}

		public static CustomTypedFactoryComponentSelector ForStoreMapped(IDictionary<string, string> mappedComponentNames)
		{
			return new CustomTypedFactoryComponentSelector((MethodInfo method, object[] args) =>
			{
				// The name is first computed as ForStore would compute it, then replaced by the
				// dictionary value when it is a key; a null name, or one absent from the
				// dictionary, is returned unchanged. With {"A": "B"}, "A" gives "B" and "C" stays
				// "C".
				string componentName = CustomTypedFactoryComponentSelector.GetComponentNameForEnum<IStore, StorageMedium>(method, args, arg => arg.StorageMedium);

				string mappedComponentName;
				if (componentName != null && mappedComponentNames.TryGetValue(componentName, out mappedComponentName))
					componentName = mappedComponentName;

				return componentName;
			});
		}
	}
}
