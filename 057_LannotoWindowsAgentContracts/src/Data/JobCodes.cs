namespace Lannoto.WindowsAgent.Contracts.Data
{
	public enum JobCodes
	{
		getting_changes = 0,
		starting_backup,
		backing_up,
		preparing_disk_layout,
		deleting_snapshots,
		finalizing_backup,
		preparing_restore,
		checking_restore_location,
		checking_free_space,
		starting_restore,
		restoring,
		finalizing_restore,
		taking_offsite_copy,
		starting_offsite_copy,
		connecting_to_aos,
		finalizing_offsite_copy,
		checking_change_data,
		waiting_for_aos_retention,
		waiting_for_health_monitor,
		waiting_for_aos
	}
}
