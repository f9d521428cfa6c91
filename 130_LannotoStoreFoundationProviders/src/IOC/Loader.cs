/*
 * Load has an empty body; calling it only ensures the runtime has loaded this assembly.
 */
namespace Lannoto.Store.Foundation.Providers.IOC
{
	public static class Loader
	{
		public static void Load()
		{
		}
	}
}
