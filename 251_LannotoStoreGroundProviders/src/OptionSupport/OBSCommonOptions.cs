/*
 * Holds the connection, keep-alive and bus settings as data-contract members, fills them with
 * defaults in Initialize and bounds them in Validate. Both overrides call the base class first, so
 * its own defaults and checks run before these. KeepAliveDeafTimeout is tied to
 * ConsecutiveFailedConnectionAttemptsTimeout both when its default is derived and when it is
 * checked.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Store.Ground.Providers.OptionSupport
{
	[DataContract]
	public class OBSCommonOptions : BaseOptions, Lannoto.Store.Contracts.OptionSupport.IOBSCommonOptions, Lannoto.Store.Contracts.OptionSupport.IOptions
	{
		[DataMember]
		public TimeSpan ConsecutiveFailedConnectionAttemptsTimeout { get; set; }

		[DataMember]
		public TimeSpan KeepAliveDeafTimeout { get; set; }

		[DataMember]
		public int BusMaxPayloadSize { get; set; }

		[DataMember]
		public TimeSpan EndWaitBeforeBusDispose { get; set; }

		[DataMember]
		public TimeSpan CheckKeepAliveInterval { get; set; }

		[DataMember]
		public TimeSpan SecondaryMainOperationInitTimeout { get; set; }

		[DataMember]
		public TimeSpan SecondaryRemoteOffsiteInitStateChangeTime { get; set; }

		[DataMember]
		public int MaxFailedConnectionAttempts { get; set; }

		protected override void Initialize()
		{
			base.Initialize();
			ConsecutiveFailedConnectionAttemptsTimeout = TimeSpan.FromMinutes(30);
			// Derived from the value assigned just above, so these two lines must stay in this
			// order: 30 + 90 gives a default of 120 minutes.
			KeepAliveDeafTimeout = ConsecutiveFailedConnectionAttemptsTimeout + TimeSpan.FromMinutes(90);
			BusMaxPayloadSize = 16000000;
			EndWaitBeforeBusDispose = TimeSpan.FromSeconds(5);
			CheckKeepAliveInterval = TimeSpan.FromMinutes(1);
			SecondaryMainOperationInitTimeout = TimeSpan.FromMinutes(5);
			SecondaryRemoteOffsiteInitStateChangeTime = TimeSpan.FromMinutes(1);
			MaxFailedConnectionAttempts = 50;
		}

		protected override void Validate()
		{
			base.Validate();
			CheckGreaterThanOrEqual(ConsecutiveFailedConnectionAttemptsTimeout, TimeSpan.FromSeconds(1), "ConsecutiveFailedConnectionAttemptsTimeout");
			// The floor here is the other timeout, not a constant: raising
			// ConsecutiveFailedConnectionAttemptsTimeout above 120 minutes without also raising
			// this one makes the check fail.
			CheckGreaterThanOrEqual(KeepAliveDeafTimeout, ConsecutiveFailedConnectionAttemptsTimeout, "KeepAliveDeafTimeout");
			// The payload size is an int with a floor of 100000; the default 16000000 passes.
			CheckGreaterThanOrEqual(BusMaxPayloadSize, 100000, "BusMaxPayloadSize");
			CheckGreaterThanOrEqual(EndWaitBeforeBusDispose, TimeSpan.FromSeconds(1), "EndWaitBeforeBusDispose");
			CheckGreaterThanOrEqual(CheckKeepAliveInterval, TimeSpan.FromSeconds(1), "CheckKeepAliveInterval");
			CheckGreaterThanOrEqual(SecondaryMainOperationInitTimeout, TimeSpan.FromSeconds(1), "SecondaryMainOperationInitTimeout");
			CheckGreaterThanOrEqual(SecondaryRemoteOffsiteInitStateChangeTime, TimeSpan.FromSeconds(1), "SecondaryRemoteOffsiteInitStateChangeTime");
			CheckGreaterThanOrEqual(MaxFailedConnectionAttempts, 5, "MaxFailedConnectionAttempts");
		}
	}
}
