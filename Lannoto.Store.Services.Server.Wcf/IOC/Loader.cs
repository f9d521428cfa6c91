namespace Lannoto.Store.Services.Server.Wcf.IOC
{
	/// <summary>
	/// Calling Load only forces this assembly to load.
	/// </summary>
	public static class Loader
	{
		public static void Load()
		{

		}
	}
}
