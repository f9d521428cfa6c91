namespace Lannoto.Providers.Deduplication.Providers
{
	public partial class RepositoryProvider
	{
		/// <summary>
		/// Which realms GetAllRealms keeps, by the AOS flag of their partition: realms of backups
		/// received from another server (AosOffsite), the machine's own and local offsite realms
		/// (LocalAndLocalOffsite), or every realm.
		/// </summary>
		public enum BackupPartitionType
		{
			All,
			LocalAndLocalOffsite,
			AosOffsite,
			// Appended for the offsite server library (264), which names them.
			AosSpecificRealmsOrNotSelected = 3,
			NonAosOnly = 4,
		}
	}
}
