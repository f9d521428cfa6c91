/*
 * Cloud access calls for identifiers, a key pair, MSP details, registration and unregistration,
 * and public key and time zone updates.
 */
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data.Cloud.Api
{
    public interface IAccess
    {
        string GetClientId();
        string GetEntityId();
        string GetPrivatePublicKeyPair();
        EndpointMspDetailsBrief GetMspDetails(EndpointBackupAuthenticationDetailsBrief physicalServerAuthenticationDetails);
        CmcSettings Register(string customerEntityId, List<string> migratedCustomerIds, bool ReplaceExistingEpm = false);
        bool Unregister();
        /// <summary>
        /// cmcSettings is passed by ref, so an implementation may replace the caller's variable.
        /// </summary>
        bool SetPublicKey(ref CmcSettings cmcSettings);
        bool SetTimeZone();
    }
}
