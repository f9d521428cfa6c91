/*
 * Locking options type; it holds only the inherited HeartbeatInterval, which defaults to five
 * minutes and must be positive.
 */
using System.Runtime.Serialization;

using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Store.Services.Client.OptionSupport
{
	[DataContract]
	public sealed class LockingClientOptions : TermClientOptions, ILockingClientOptions
	{
		public LockingClientOptions() { }
	}
}
