using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs
{
	/// <summary>
	/// <see cref="JobOperationType"/> and <see cref="JobSubOperationType"/> make up a sum
	/// of information that is required to determine kind of job that is running.
	/// </summary>
	[DataContract]
	public class JobType : IComparable<JobType>
	{
		#region Serialized Properties

		[DataMember]
		public JobOperationType OperationType
		{
			get; set;
		}

		[DataMember]
		public JobSubOperationType SubOperationType
		{
			get; set;
		}

		[DataMember]
		public bool Remote
		{
			get; set;
		}

		#endregion

		/// <summary>
		/// Remote keeps its default of false.
		/// </summary>
		public JobType()
		{
			OperationType = JobOperationType.Unknown;
			SubOperationType = JobSubOperationType.None;
		}

		public JobType Clone()
		{
			return new JobType()
			{
				OperationType = this.OperationType,
				SubOperationType = this.SubOperationType,
				Remote = this.Remote
			};
		}

		/// <summary>
		/// Orders by operation type, then sub operation type; Remote is ignored and a null other
		/// sorts first.
		/// </summary>
		public int CompareTo(JobType other)
		{
			if (other == null)
			{
				return 1;
			}

			int result = OperationType.CompareTo(other.OperationType);
			if (result != 0)
			{
				return result;
			}

			return SubOperationType.CompareTo(other.SubOperationType);
		}
	}
}
