/*
 * WCF contract for instant-boot sessions on the agent, served through iSCSI target ports.
 * InstantBootStartSession returns the instantBootSessionId that the later calls take. With that id
 * the VM can be started, made live, shut down, waited on, discarded, cleaned up for a retry, given
 * a status, and its session ended.
 */
using System.ServiceModel;

using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;

namespace Lannoto.Services.BackupAgent.Interface
{
    [ServiceContract]
    public interface IBackupAgentInstantBoot
    {
        /// <summary>
        /// Both the port range and the result are passed as int arrays.
        /// </summary>
        [OperationContract]
        ServiceReturn InstantBootGetOpenIscsiTargetPorts(string sessionToken, InstantBootParameters instantBootParameters, int[] portRange, out int[] openPorts);

        [OperationContract]
        ServiceReturn InstantBootStartSession(string sessionToken, InstantBootParameters instantBootParameters, out string instantBootSessionId);

        [OperationContract]
        ServiceReturn InstantBootStartVm(string sessionToken, string instantBootSessionId);

        [OperationContract]
        ServiceReturn InstantBootMakeLiveVm(string sessionToken, string instantBootSessionId);

        /// <summary>
        /// The out success flag is reported apart from the ServiceReturn.
        /// </summary>
        [OperationContract]
        ServiceReturn InstantBootShutdownVm(string sessionToken, string instantBootSessionId, out bool success);

        [OperationContract]
        ServiceReturn InstantBootWaitForPowerOffVm(string sessionToken, string instantBootSessionId);

        /// <summary>
        /// InstantBootDiscardVm and InstantBootEndSession take only the instantBootSessionId, with
        /// no sessionToken.
        /// </summary>
        [OperationContract]
        ServiceReturn InstantBootDiscardVm(string instantBootSessionId);

        [OperationContract]
        ServiceReturn InstantBootGetSessionData(string sessionToken, string instantBootSessionId, out InstantBootData instantBootData);

        [OperationContract]
        ServiceReturn InstantBootEndSession(string instantBootSessionId);

        /// <summary>
        /// Works from an OpenIscsiPortsInfo rather than a session id, and returns what it removed
        /// as the same type.
        /// </summary>
        [OperationContract]
        ServiceReturn InstantBootCleanup(string sessionToken, OpenIscsiPortsInfo info, out OpenIscsiPortsInfo removed);

        [OperationContract]
        ServiceReturn InstantBootSetStatus(string sessionToken, string instantBootSessionId, InstantBootStatus instantBootStatus, ErrorMessage errorMessage);

        /// <summary>
        /// isRetryable tells the caller whether InstantBootCleanupForRetry is worth calling for
        /// this session.
        /// </summary>
        [OperationContract]
        ServiceReturn InstantBootIsRetryable(string sessionToken, string instantBootSessionId, out bool isRetryable);

        [OperationContract]
        ServiceReturn InstantBootCleanupForRetry(string sessionToken, string instantBootSessionId);
    }
}
