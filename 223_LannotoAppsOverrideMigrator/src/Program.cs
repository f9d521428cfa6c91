/*
 * Entry point that runs the override migration once for each of two brand managers, each giving
 * its own profile folders. It returns 1 only when an exception escapes, since
 * StartMigrationProcess catches its own.
 */
using System;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Providers.PathBuilders;

namespace Lannoto.Apps.OverrideMigrator
{
	class Program
	{
		static int Main(string[] args)
		{
			try
			{
				var productBrandManagers = new IProductBrandManager[]
				{
					new ProductBrandManager(""),
					new OffsiteServerProductBrandManager()
				};

				foreach (var productBrandManager in productBrandManagers)
				{
					OverrideMigrator migrator = new OverrideMigrator(productBrandManager);
					migrator.StartMigrationProcess();
				}
				return 0;
			}
			catch (Exception ex)
			{
				Console.Clear();
				Console.WriteLine(string.Format("An error has occurred \n{0}", ex));
				return 1;
			}
		}
	}
}
