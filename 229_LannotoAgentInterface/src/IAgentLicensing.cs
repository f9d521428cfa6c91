using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Updates;
using Lannoto.Agent.Interface.Data;

namespace Lannoto.Agent.Interface
{
    /// <summary>
    /// Licence keys are added to the agent, then assigned to or unassigned from hosts.
    /// </summary>
    [ServiceContract]
    public interface IAgentLicensing
    {
        /// <summary>
        /// Creates a trial key and assigns it to the host in one call.
        /// </summary>
        [OperationContract]
        AgentServiceReturn GenerateAndAssignTrialKey(string sessionToken, Host host, out LicenseDetails licenseDetails);

        [OperationContract]
        AgentServiceReturn GetLicenseKeys(string sessionToken, out List<LicenseDetails> licenseDetails);

        /// <summary>
        /// failureReason says why a signed key was refused.
        /// </summary>
        [OperationContract]
        AgentServiceReturn AddLicenseKey(string sessionToken, string signedLicenseKey, out CannotUseLicenseKeyReason failureReason);

        [OperationContract]
        AgentServiceReturn RemoveTrialOrLicenseKey(string sessionToken, LicenseDetails licenseDetails);

        /// <summary>
        /// verifyKey asks for the key to be checked; failureReason explains a key that cannot be
        /// used.
        /// </summary>
        [OperationContract]
        AgentServiceReturn GetLicenseDetailsForHost(string sessionToken, Host host, bool verifyKey, out LicenseDetails licenseDetails, out CannotUseLicenseKeyReason failureReason);

        /// <summary>
        /// Assigns a signed key directly to the host, with failureReason set when it is refused.
        /// </summary>
        [OperationContract]
        AgentServiceReturn AssignLicenseKeyToHost(string sessionToken, Host host, string signedLicenseKey, out CannotUseLicenseKeyReason failureReason);

        [OperationContract]
        AgentServiceReturn UnassignLicenseKeyFromHost(string sessionToken, Host host);

        /// <summary>
        /// Checks for wether the current version has an update (released)
        /// </summary>
        [OperationContract]
        AgentServiceReturn CheckForUpdate(string sessionToken, out CheckForUpdateDetails checkForUpdateDetails);

        /// <summary>
        /// Notification that the hosts have been pushed to othe management server and to register them
        /// against the license key
        /// </summary>
        [OperationContract]
        AgentServiceReturn NotifyHostPushed(string sessionToken, List<Host> hosts);

        /// <summary>
        /// Updates the local cache of license deactivations
        /// </summary>
        [OperationContract]
        AgentServiceReturn UpdateSplaLicensesDeactivations(string sessionToken);
    }
}
