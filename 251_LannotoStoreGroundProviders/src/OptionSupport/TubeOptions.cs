/*
 * Holds two wait times, each defaulting to a number of hours and required to be at least one
 * second, plus a backup buffer degree of parallelism.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Store.Ground.Providers.OptionSupport
{
	[DataContract]
	public class TubeOptions : BaseOptions, Lannoto.Store.Contracts.OptionSupport.ITubeOptions, Lannoto.Store.Contracts.OptionSupport.IOptions
	{
		[DataMember]
		public TimeSpan JoinTasksWaitTime { get; set; }

		[DataMember]
		public TimeSpan FetchAndPutWaitTime { get; set; }

		[DataMember]
		public int BackupBufferDegreeOfParallelism { get; set; }

		protected override void Initialize()
		{
			base.Initialize();
			JoinTasksWaitTime = TimeSpan.FromHours(2.0);
			FetchAndPutWaitTime = TimeSpan.FromHours(12.0);
			// Taken from ConfigurationProvider rather than from a literal; Validate below bounds
			// only the two wait times, so this value is accepted as set.
			BackupBufferDegreeOfParallelism = ConfigurationProvider.DefaultBufferDegreeOfParallelism;
		}

		protected override void Validate()
		{
			base.Validate();
			CheckGreaterThanOrEqual(JoinTasksWaitTime, TimeSpan.FromSeconds(1.0), "JoinTasksWaitTime");
			CheckGreaterThanOrEqual(FetchAndPutWaitTime, TimeSpan.FromSeconds(1.0), "FetchAndPutWaitTime");
		}
	}
}
