/*
 * Holds the timeout and retry settings, using the AWS SDK's RequestRetryMode enum, with defaults
 * of four hours, 300 seconds, adaptive retry and 10 retries.
 */
using System;
using System.Runtime.Serialization;
using Amazon.Runtime;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Store.Ground.Providers.OptionSupport
{
	[DataContract]
	public class S3Options : BaseOptions, Lannoto.Store.Contracts.OptionSupport.IS3Options, Lannoto.Store.Contracts.OptionSupport.IOptions
	{
		[DataMember]
		public TimeSpan Timeout { get; set; }

		[DataMember]
		public TimeSpan ReadWriteTimeout { get; set; }

		[DataMember]
		public RequestRetryMode RetryMode { get; set; }

		[DataMember]
		public int MaxErrorRetry { get; set; }

		protected override void Initialize()
		{
			base.Initialize();
			Timeout = TimeSpan.FromHours(4.0);
			ReadWriteTimeout = TimeSpan.FromSeconds(300.0);
			RetryMode = RequestRetryMode.Adaptive;
			MaxErrorRetry = 10;
		}

		protected override void Validate()
		{
			base.Validate();
			// Only negative values are rejected: TimeSpan.Zero passes for both timeouts, and 0
			// passes for MaxErrorRetry below.
			CheckGreaterThanOrEqual(Timeout, TimeSpan.Zero, "Timeout");
			CheckGreaterThanOrEqual(ReadWriteTimeout, TimeSpan.Zero, "ReadWriteTimeout");
			// Fails on a value that is not a declared RequestRetryMode member.
			CheckEnumDefined(RetryMode, "RetryMode");
			CheckGreaterThanOrEqual(MaxErrorRetry, 0, "MaxErrorRetry");
		}
	}
}
