namespace Lannoto.EndPointBackup.Contracts.Data
{
	/// <summary>
	/// Settings format versions; stored values rely on the number 0.
	/// </summary>
	public enum EndpointSettingsVersions
	{
		/// <summary>
		/// First version up until 8.5.
		/// </summary>
		Version1 = 0
	}
}
