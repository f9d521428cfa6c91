using System.ServiceModel;
using Lannoto.AosV7.Wcf.Service.Interfaces;

namespace Lannoto.Contracts.OffsiteServer.Service.Interfaces
{
	/// <summary>
	/// The offsite server's whole control channel: one endpoint carries the session and job calls
	/// and the replication control calls, so a client channel of this type can be used as either.
	/// </summary>
	[ServiceContract]
	public interface IOffsiteServerService : IOffsiteServerRestService, IOffsiteServerRestReplicationControl
	{
	}
}
