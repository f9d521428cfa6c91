/*
 * A preparer with an empty body, so any location passed to it counts as ready.
 */
namespace Lannoto.Providers.DriveManagement
{
	using Lannoto.Contracts.Interfaces.DriveManagement;
	using Lannoto.Vmb.SharedContracts.Data.Config;

	public class DummyBackupLocationPreparer : IBackupLocationPreparer
	{
		public void Prepare(BackupLocation backupLocation)
		{
		}
	}
}
