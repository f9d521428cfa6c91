using System;
using System.Runtime.Serialization;

#pragma warning disable 1591
namespace Lannoto.Obs.SharedContracts.Service.Data.PostArguments
{
	/// <summary>
	/// Values cross the wire, so existing numbers must not change; 5 is not used.
	/// </summary>
	[DataContract]
	[Serializable]
	public enum InstructionType
	{
		[EnumMember]
		Default = 0,

		[EnumMember]
		GetRestoreData = 1,

		[EnumMember]
		AsyncResponse = 2,

		[EnumMember]
		FailedOperation = 3,

		[EnumMember]
		KeepAlive = 4,

		[EnumMember]
		UpdateResult = 6,

		[EnumMember]
		Abort = 7,

		[EnumMember]
		IsV7MigrateRequired = 8,

		[EnumMember]
		SendKey = 9,

		[EnumMember]
		V7MigrationProgressRequest = 10,

		[EnumMember]
		IsBackupInitialisedState = 11,

		[EnumMember]
		RebuildProgress = 12,

		[EnumMember]
		OperationProgress = 13,

		[EnumMember]
		StartDataVerification = 14,

		[EnumMember]
		GetAllConfigIds = 15,

		[EnumMember]
		GetConfig = 16,

		[EnumMember]
		GetRemoteSecondaryRetentionState = 17,
		/// <summary>
		/// Asks the target for the progress of a replication seed import (and can abort it).
		/// </summary>
		[EnumMember]
		GetReplicationSeedProgress = 18,
		// The offsite server library's (264) names for the instructions the agent sends.
		Async = AsyncResponse,
		RestoreData = GetRestoreData,
		Result = UpdateResult,
		QueryInitializationState = IsBackupInitialisedState,
		GetEntityConfig = GetConfig,
		RetentionProgress = GetRemoteSecondaryRetentionState,
		[EnumMember] BusinessLoadWeb = 19,
		[EnumMember] RetrieveErrorInformation = 20,
	}
}
#pragma warning restore 1591
