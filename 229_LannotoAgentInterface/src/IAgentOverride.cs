using System.ServiceModel;

using Lannoto.Agent.Interface.Data;

namespace Lannoto.Agent.Interface
{
	/// <summary>
	/// Exposed over WCF, so adding, renaming or re-signing an operation changes the contract that
	/// existing clients bind to.
	/// </summary>
	[ServiceContract]
	public interface IAgentOverride
	{
		/// <summary>
		/// Indicates whether or not the local AD4 service has been overriden by an external Lannoto beta service.
		/// </summary>
		/// <param name="overriden">Whether or not the AD4 service is overriden.</param>
		/// <returns>The status of the remote connection.</returns>
		[OperationContract]
		AgentServiceReturn IsOverriden(out bool overriden);

		/// <summary>
		/// Returns the flag through an out parameter alongside the status; a WCF client should read
		/// the flag only if the returned status indicates success.
		/// </summary>
		[OperationContract]
		AgentServiceReturn IsBetaOverriden(out bool overriden);
	}
}
