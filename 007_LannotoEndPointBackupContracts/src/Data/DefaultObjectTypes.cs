namespace Lannoto.EndPointBackup.Contracts.Data
{
	/// <summary>
	/// Object types to distinguish different "default/fallback" objects.
	/// </summary>
	public enum DefaultObjectTypes
	{
		/// <summary>
		/// Starts at 1, so 0 is not a valid object type.
		/// </summary>
		BackupSettings = 1
	}
}
