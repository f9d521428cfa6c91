namespace Lannoto.Store.Foundation.Providers.Azure.IOC
{
	public static class Loader
	{
		/// <summary>
		/// Left empty; calling it makes the assembly load, so its installers can be found.
		/// </summary>
		public static void Load()
		{
		}
	}
}
