/*
 * Declares the WCF retention operations, each driven by a session token, retention parameters and
 * security challenge credentials. The freed space comes back as long values keyed by
 * HostVmBackupLocationIdentifier.
 */
namespace Lannoto.Services.Agent.Interface
{
	using System.Collections.Generic;
    using System.ServiceModel;

    using Lannoto.Contracts.Data.Security;
    using Lannoto.Contracts.Data.Services;

    using Vmb.SharedContracts.Data.Config;
	using Vmb.SharedContracts.Data.Jobs.OperationParameters;

	[ServiceContract]
	public interface IAgentMaintenance
	{
		[OperationContract]
		ServiceReturn PerformRetention(
            string sessionToken,
            List<RetentionParameters> retentionArguments,
			SecurityChallengeCredentials securityChallengeCredentials,
            out Dictionary<HostVmBackupLocationIdentifier, long> spaceFreed);

		/// <summary>
		/// Has the same inputs and outputs as PerformRetention, plus a jobId out value.
		/// </summary>
		[OperationContract]
		ServiceReturn PerformRetentionJob(
			string sessionToken,
			List<RetentionParameters> retentionArguments,
			SecurityChallengeCredentials securityChallengeCredentials,
			out Dictionary<HostVmBackupLocationIdentifier, long> spaceFreed,
			out string jobId);

		/// <summary>
		/// Takes only a list of virtual machine db ids, with no session token or credentials.
		/// </summary>
		[OperationContract]
		ServiceReturn SyncRetentionPolicies(List<string> virtualMachinedbIds);
	}
}
