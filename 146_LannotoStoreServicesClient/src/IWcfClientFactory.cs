namespace Lannoto.Store.Services.Client
{
	/// <summary>
	/// The WCF client factory interface
	/// </summary>
	/// <typeparam name="T">The client WCF service type</typeparam>
	public interface IWcfClientFactory<T> where T : class
	{
		/// <summary>
		/// Creates a WCF client
		/// </summary>
		/// <returns>A new WCF client</returns>
		WcfSblClient<T> CreateWcfClient();
	}
}
