namespace Lannoto.Providers.OptionSupport.IOC
{
	public static class Loader
	{
		/// <summary>
		/// Left empty; the ground inception is handed this assembly's name so that it installs the
		/// installers this assembly holds.
		/// </summary>
		public static void Load()
		{
		}
	}
}
