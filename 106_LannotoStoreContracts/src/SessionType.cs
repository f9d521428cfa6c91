namespace Lannoto.Store.Contracts
{
	/// <summary>
	/// The kind of session; used to pick concurrency settings.
	/// </summary>
	public enum SessionType 
	{
		Backup,
		Restore,
		Maintenance,
		RealmManagement,
		BackupLocationManagement,
		DeleteEntity,
		Interim,
		FatMilestone,
		SlimMilestone,
		Retention,
		CentralService,
		Remote,
		CDP_CONTINUOUS_SESSION,
		BaseDirManagement,
		Patch,
		CloudTransfer,
		Write,
		InsiderProtection,
		UploadBackup,
		DownloadBackup,
		VaultBackup,
		DeleteShortTerm,
		ConnectRealm,
		Local,
		StaleBackup,
		// Appended for the offsite server library (264), which names them.
		Read = 26,
		ReadLocation = 27,
		ReadRealm = 28,
		SecondaryRestore = 29,
		BackupInformation = 30,
		// 264 opens the entity session of an offsite restore as a backup session.
		EntityBackup = Backup,
	}
}
