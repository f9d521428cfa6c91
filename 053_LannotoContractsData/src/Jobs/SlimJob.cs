/*
 * A compact serializable summary of a job, filled by Job.ToSlim. It carries identity, host, VM,
 * operation type, outcome, trigger and enqueue time, but no parameters, result objects or files.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;

namespace Lannoto.Contracts.Data.Jobs
{
	[DataContract]
	public class SlimJob
	{
		#region Serialized Properties

		[DataMember]
		public string ID { get; set; }

		[DataMember]
		public string HostId { get; set; }
		
		[DataMember]
		public string HostName { get; set; }

		[DataMember]
		public string HostLabel { get; set; }

		[DataMember]
		public string ClusterId { get; set; }

		[DataMember]
		public string VirtualMachineSystemId { get; set; }
		
		[DataMember]
		public string VirtualMachineDbId { get; set; }

		[DataMember]
		public string VmName { get; set; }

		/// <summary>
		/// Job.ToSlim fills this from the job's TargetBackupAgent.
		/// </summary>
		[DataMember]
		public string RunningOnBackupAgentId { get; set; }

		[DataMember]
		public JobOperationType JobOperationType { get; set; }

		[DataMember]
		public JobSubOperationType JobSubOperationType { get; set; }

		[DataMember]
		public HostType HostType { get; set; }
		
		/// <summary>
		/// Holds only the result enum, not the job's full result object; it is Unknown when the job
		/// had no result.
		/// </summary>
		[DataMember]
		public BaseResult OperationResult { get; set; }

		[DataMember]
		public bool Cancelled { get; set; }

		[DataMember]
		public string CustomerDisplayName { get; set; }

		[DataMember]
		public TriggerType TriggerType { get; set; }

		// helps identify jobs that are dead in queue (Mainly used by Syncro)
		// and need to be retried
		[DataMember]
		public DateTime EnqueueTime { get; set; }
		
		[DataMember]
		public string ReplicationTargetHostId { get; set; }

		#endregion Serialized Properties

		/// <summary>
		/// These defaults match the fallbacks ToSlim uses when a job's JobType or OperationResult
		/// is null, so a summary built either way reads the same.
		/// </summary>
		public SlimJob()
		{
			JobOperationType = JobOperationType.Unknown;
			JobSubOperationType = JobSubOperationType.None;
			HostType = HostType.Unknown;
			OperationResult = BaseResult.Unknown;
		}
	}
}
