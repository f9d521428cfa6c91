using System;
using System.Runtime.Serialization;

using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Store.Services.Client.OptionSupport
{
	/// <summary>
	/// Future-proof base type. Do not create new instances yet but use the IXXClientOptions subtypes instead.
	/// </summary>
	[DataContract]
	[KnownType(typeof(DedupClientOptions))]
	[KnownType(typeof(OperationClientOptions))]
	[KnownType(typeof(LockingClientOptions))]
	public abstract class TermClientOptions : BaseOptions, ITermClientOptions
	{
		[DataMember]
		public TimeSpan HeartbeatInterval { get; set; }

		protected override void Initialize()
		{
			base.Initialize();

			// Defaults
			HeartbeatInterval = TimeSpan.FromMinutes(5);
		}

		protected override void Validate()
		{
			base.Validate();

			// Rejects zero and negative intervals; the default is five minutes.
			CheckGreaterThan(HeartbeatInterval, TimeSpan.Zero, nameof(HeartbeatInterval));
		}
	}
}
