namespace Lannoto.EndPointBackup.Contracts.Data
{
	/// <summary>
	/// Possible states of a location record.
	/// </summary>
	public enum BackupLocationState
	{
		/// <summary>
		/// The location exists and its ID in the local database matches the ID in the linked global database.
		/// </summary>
		Exists = 0,
		/// <summary>
		/// The location has been deleted by a technician in the customer area.
		/// </summary>
		ExistsDeleted = 1,
		/// <summary>
		/// The location has been deleted or replaced by a new one in the global database.
		/// </summary>
		DoesNotExist = 2,
		Alive = Exists,
		Deleted = ExistsDeleted,
		New = DoesNotExist,
		RemainedOnSameContainer = Exists
	}

	/// <summary>
	/// Progress of assigning a policy.
	/// </summary>
	public enum AssignedPolicyStatus
	{
		NotSet = 0,
		Assigning = 1,
		Assigned = 2,
		FailedToAssign = 3,
		Unknown = NotSet
	}

	/// <summary>
	/// Outcome of creating a directory; numbering starts at 1, so 0 means no result.
	/// </summary>
	public enum DirectoryOperationResults
	{
		CreatedSuccessfully = 1,
		FolderAlreadyExists,
		InvalidFolderName,
		Error
	}

	/// <summary>
	/// Drive kinds in this assembly, separate from the hardware contracts' DriveTypes.
	/// </summary>
	public enum DriveTypes
	{
		UNKNOWN,
		NO_ROOT,
		REMOVABLE_DISK,
		LOCAL_DISK,
		NETWORK_DRIVE,
		CD_ROM,
		RAM_DISK
	}
}
