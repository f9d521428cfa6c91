/*
 * Load is an empty static entry point, so calling it does nothing.
 */
namespace Lannoto.Store.Foundation.Providers.S3.IOC
{
	public static class Loader
	{
		public static void Load()
		{
		}
	}
}
