/*
 * A serializable record of one finished job operation, sent as a data contract. Only members
 * marked [DataMember] are written, so any new property needs that attribute to reach the other
 * side. Each record carries copies of names, types and addresses for the source and destination
 * locations, hosts and virtual machines next to their IDs, so it can be shown on its own. It also
 * holds the job's configuration, its operation result and parameters, its files, the user, the CBT
 * state, the realm, replication flags and an optional entity type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using static Lannoto.Store.Contracts.EntityIdentifier;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.CBT;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Replication;
using Lannoto.Vmb.SharedContracts.DataBehaviors;

namespace Lannoto.Contracts.Data.Jobs
{
	[DataContract]
	public class ArchivedJob : IIdentifiable
	{
		/// <summary>
		/// Required by IIdentifiable and kept apart from JobId, so several archived records can
		/// point at the same job.
		/// </summary>
		[DataMember]
		public string ID { get; set; }
		[DataMember]
		public string JobId { get; set; }
		[DataMember]
		public string ClusterId { get; set; }

		[DataMember]
		public string JobGroupId { get; set; }

		#region Locations Details

		[DataMember]
		public string SourceBackupLocationId { get; set; }
		[DataMember]
		public string SourceBackupLocationName { get; set; }
		/// <summary>
		/// Set to Unknown in the constructor.
		/// </summary>
		[DataMember]
		public LocationType SourceBackupLocationType { get; set; }
		[DataMember]
		public string SourceBackupLocationDetails { get; set; }

		[DataMember]
		public string DestinationBackupLocationPoolId { get; set; }
		[DataMember]
		public string DestinationBackupLocationId { get; set; }
		[DataMember]
		public string DestinationBackupLocationName { get; set; }
		/// <summary>
		/// The constructor does not set this one, so a new instance starts at the enum's zero
		/// value.
		/// </summary>
		[DataMember]
		public LocationType DestinationBackupLocationType { get; set; }
		[DataMember]
		public string DestinationBackupLocationDetails { get; set; }

		#endregion

		#region Host Details

		[DataMember]
		public string SourceHostId { get; set; }
		[DataMember]
		public string SourceHostName { get; set; }
		/// <summary>
		/// Set to Unknown in the constructor.
		/// </summary>
		[DataMember]
		public HostType SourceHostType { get; set; }
		[DataMember]
		public string SourceHostLabel { get; set; }
		[DataMember]
		public string SourceHostAddress { get; set; }

		[DataMember]
		public string DestinationHostId { get; set; }
		[DataMember]
		public string DestinationHostName { get; set; }
		/// <summary>
		/// Also left at the enum's zero value by the constructor.
		/// </summary>
		[DataMember]
		public HostType DestinationHostType { get; set; }
		[DataMember]
		public string DestinationHostLabel { get; set; }

		[DataMember]
		public string DestinationHostAddress { get; set; }

		#endregion

		#region VM Details

		[DataMember]
		public string SourceVirtualMachineDbId { get; set; }

		[DataMember]
		public string SourceVirtualMachineSystemId { get; set; }

		[DataMember]
		public string SourceVmName { get; set; }

		[DataMember]
		public string DestinationVirtualMachineSystemId { get; set; }

		[DataMember]
		public string DestinationVirtualMachineDbId { get; set; }

		[DataMember]
		public string DestinationVmName { get; set; }

		#endregion

		#region Job Configuration Data

		[DataMember]
		public Vmb.SharedContracts.Data.Jobs.JobType JobType { get; set; }

		[DataMember]
		public Vmb.SharedContracts.Data.Jobs.TriggerType TriggerType { get; set; }

		/// <summary>
		/// Nullable, so a job without a scheduled time serializes this as nil instead of
		/// DateTime.MinValue.
		/// </summary>
		[DataMember]
		public DateTime? ScheduledTime { get; set; }

		#endregion

		#region Job Operation Data

		/// <summary>
		/// Not nullable, so an unset value is DateTime.MinValue.
		/// </summary>
		[DataMember]
		public DateTime OperationTime { get; set; }

		[DataMember]
		public DateTime? ImmutableExpiryDate { get; set; }

		/// <summary>
		/// Declared as the base type, so the serializer must be able to resolve whatever derived
		/// result type is assigned here.
		/// </summary>
		[DataMember]
		public BaseOperationResult OperationResult { get; set; }

		[DataMember]
		public BaseOperationParameters OperationParameters { get; set; }
		
		[DataMember]
		public IEnumerable<Vmb.SharedContracts.Data.Jobs.JobFile> JobFiles { get; set; }

		[DataMember]
		public bool Deleted { get; set; }

		#endregion

        #region User Details

		[DataMember]
		public string UserId { get; set; }

        [DataMember]
        public string UserName { get; set; }

		#endregion

		#region CBT Differentiating Details

		[DataMember]
		public BackupCbtStatus CbtBackupStatus { get; set; }

		[DataMember]
		public ValidationStatus CbtValidationStatus { get; set; }

		#endregion
		
		#region Realm

		/// <summary>
		/// Guid.Empty when never assigned.
		/// </summary>
		[DataMember]
		public Guid RealmId { get; set; }

		#endregion

		#region Replication

        [DataMember]
        public ReplicationResponseFlags ReplicationResponseFlags { get; set; }

		#endregion
		
		#region Entity extentions

		/// <summary>
		/// Nullable, so null means no entity type was recorded.
		/// </summary>
		[DataMember]
		public EntityTypes? EntityType { get; set; }

		#endregion


		/// <summary>
		/// DataContractSerializer does not run this constructor when it deserializes, so these
		/// defaults apply only to instances created with new.
		/// </summary>
		public ArchivedJob()
		{
			SourceBackupLocationType = LocationType.Unknown;
			SourceHostType = HostType.Unknown;
		}
	}
}
