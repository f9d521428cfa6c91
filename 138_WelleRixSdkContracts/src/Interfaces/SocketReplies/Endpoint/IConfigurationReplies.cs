/*
 * Declares the endpoint configuration reply contract, covering approval, backup policies, backup
 * locations and data, group labels, IP addresses, disabled endpoints and customer unconfiguration.
 * Every operation is a pair: a synchronous method returning CloudReturnResult and an async method
 * returning Task<CloudReturnResult> with the same parameters. The InstructionContext always comes
 * first; most pairs add one EndpointManager response object, while three pairs take the context
 * alone. Member order carries no meaning in a C# interface, so a pair need not sit side by side,
 * and the interface sets no order in which implementations are called.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses;
using WelleRix.Contracts.Dto.InstructionResponses;
using System.Threading.Tasks;

namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.Endpoint
{
    /// <summary>
    /// An implementer must provide all thirty-six members, and adding one here breaks every
    /// existing implementation until it is added there as well.
    /// </summary>
    public interface IConfigurationReplies
    {
        /// <summary>
        /// The signature fixes exactly one response object per approval reply, whatever number of
        /// endpoints that object describes.
        /// </summary>
        CloudReturnResult ReplyToApproveEndpoints(
                    InstructionContext instructionContext,
                    EndpointManagerApproveEndpointResponse endpointManagerApproveEndpointResponse);

        Task<CloudReturnResult> ReplyToApproveEndpointsAsync(
                    InstructionContext instructionContext,
                    EndpointManagerApproveEndpointResponse endpointManagerApproveEndpointResponse);

        /// <summary>
        /// This pair and the next two take only the context, so these replies carry no response
        /// object of their own.
        /// </summary>
        CloudReturnResult ReplyToAssignBackupPolicies(InstructionContext instructionContext);

        Task<CloudReturnResult> ReplyToAssignBackupPoliciesAsync(
            InstructionContext instructionContext);

        CloudReturnResult ReplyToChangeDefaultBackupPolicies(
            InstructionContext instructionContext);

        Task<CloudReturnResult> ReplyToChangeDefaultBackupPoliciesAsync(
            InstructionContext instructionContext);

        CloudReturnResult ReplyToSetEndpointAgents(
            InstructionContext instructionContext);

        Task<CloudReturnResult> ReplyToSetEndpointAgentsAsync(
            InstructionContext instructionContext);

        /// <summary>
        /// The delete operations for backup data, backup locations, policies, endpoints and group
        /// labels each take their own response type, so changing one payload shape does not change
        /// the other signatures.
        /// </summary>
        CloudReturnResult ReplyToDeleteBackupData(
            InstructionContext instructionContext,
            EndpointManagerDeleteBackupDataResponse deleteBackupDataResponse);

        Task<CloudReturnResult> ReplyToDeleteBackupDataAsync(
            InstructionContext instructionContext,
            EndpointManagerDeleteBackupDataResponse deleteBackupDataResponse);

        /// <summary>
        /// The async counterpart of this method is declared further down, after the
        /// UnconfigureCustomer pair.
        /// </summary>
        CloudReturnResult ReplyToDeleteBackupLocations(
            InstructionContext instructionContext,
            EndpointManagerDeleteBackupLocationsResponse deleteBackupLocationsResponse);

        /// <summary>
        /// Async counterpart of ReplyToUnconfigureCustomer, declared ahead of the synchronous form;
        /// the parameters match exactly.
        /// </summary>
        Task<CloudReturnResult> ReplyToUnconfigureCustomerAsync(
            InstructionContext instructionContext,
            EndpointManagerUnconfigureCustomerResponse unconfigureCustomerResponse);

        CloudReturnResult ReplyToUnconfigureCustomer(
            InstructionContext instructionContext,
            EndpointManagerUnconfigureCustomerResponse unconfigureCustomerResponse);

        /// <summary>
        /// Completes the DeleteBackupLocations pair begun above and uses the same response type as
        /// the synchronous form.
        /// </summary>
        Task<CloudReturnResult> ReplyToDeleteBackupLocationsAsync(
            InstructionContext instructionContext,
            EndpointManagerDeleteBackupLocationsResponse deleteBackupLocationsResponse);

        CloudReturnResult ReplyToDeleteBackupPolicies(
            InstructionContext instructionContext,
            EndpointManagerDeleteBackupPoliciesResponse deleteBackupPoliciesResponse);

        Task<CloudReturnResult> ReplyToDeleteBackupPoliciesAsync(
            InstructionContext instructionContext,
            EndpointManagerDeleteBackupPoliciesResponse deleteBackupPoliciesResponse);

        CloudReturnResult ReplyToDeleteEndpoints(
            InstructionContext instructionContext,
            EndpointManagerDeleteEndpointsResponse deleteEndpointsResponse);

        Task<CloudReturnResult> ReplyToDeleteEndpointsAsync(
            InstructionContext instructionContext,
            EndpointManagerDeleteEndpointsResponse deleteEndpointsResponse);

        CloudReturnResult ReplyToDeleteGroupLabels(
            InstructionContext instructionContext,
            EndpointManagerDeleteGroupLabelsResponse deleteGroupLabelsResponse);

        Task<CloudReturnResult> ReplyToDeleteGroupLabelsAsync(
            InstructionContext instructionContext,
            EndpointManagerDeleteGroupLabelsResponse deleteGroupLabelsResponse);

        /// <summary>
        /// The retrieved backup locations, and the policies in the next pair, are passed in through
        /// a dedicated response object; CloudReturnResult is the only value returned.
        /// </summary>
        CloudReturnResult ReplyToRetrieveBackupLocations(
            InstructionContext instructionContext,
            EndpointManagerRetrieveBackupLocationsResponse retrieveBackupLocationsResponse);

        Task<CloudReturnResult> ReplyToRetrieveBackupLocationsAsync(
            InstructionContext instructionContext,
            EndpointManagerRetrieveBackupLocationsResponse retrieveBackupLocationsResponse);

        CloudReturnResult ReplyToRetrieveBackupPolicies(
            InstructionContext instructionContext,
            EndpointManagerRetrieveBackupPoliciesResponse retrieveBackupPoliciesResponse);

        Task<CloudReturnResult> ReplyToRetrieveBackupPoliciesAsync(
            InstructionContext instructionContext,
            EndpointManagerRetrieveBackupPoliciesResponse retrieveBackupPoliciesResponse);

        CloudReturnResult ReplyToSetBackupPolicies(
            InstructionContext instructionContext,
            EndpointManagerSetBackupPoliciesResponse setBackupPoliciesResponse);

        Task<CloudReturnResult> ReplyToSetBackupPoliciesAsync(
            InstructionContext instructionContext,
            EndpointManagerSetBackupPoliciesResponse setBackupPoliciesResponse);

        /// <summary>
        /// The connectivity test outcome is passed in through its response object, and the return
        /// type is CloudReturnResult as for every other member.
        /// </summary>
        CloudReturnResult ReplyToTestBackupLocationConnectivity(
            InstructionContext instructionContext,
            EndpointManagerTestBackupLocationConnectivityResponse testBackupLocationConnectivityResponse);

        Task<CloudReturnResult> ReplyToTestBackupLocationConnectivityAsync(
            InstructionContext instructionContext,
            EndpointManagerTestBackupLocationConnectivityResponse testBackupLocationConnectivityResponse);

        CloudReturnResult ReplyToSetBackupLocation(
            InstructionContext instructionContext,
            EndpointManagerSetBackupLocationResponse setBackupLocationResponse);

        Task<CloudReturnResult> ReplyToSetBackupLocationAsync(
            InstructionContext instructionContext,
            EndpointManagerSetBackupLocationResponse setBackupLocationResponse);

        CloudReturnResult ReplyToSetGroupLabels(
            InstructionContext instructionContext,
            EndpointManagerSetGroupLabelResponse setGroupLabelResponse);

        Task<CloudReturnResult> ReplyToSetGroupLabelsAsync(
            InstructionContext instructionContext,
            EndpointManagerSetGroupLabelResponse setGroupLabelResponse);

        CloudReturnResult ReplyToModifyIpAddress(
            InstructionContext instructionContext,
            EndpointManagerModifyIpAddressResponse modifyIpAddressResponse);

        Task<CloudReturnResult> ReplyToModifyIpAddressAsync(
            InstructionContext instructionContext,
            EndpointManagerModifyIpAddressResponse modifyIpAddressResponse);

        /// <summary>
        /// When a parameter of this or any other pair changes, the sync and async forms must change
        /// together, because callers may use either one.
        /// </summary>
        CloudReturnResult ReplyToUpdateDisabledEndpoint(
            InstructionContext instructionContext,
            EndpointManagerUpdateDisabledEndpointResponse updateDisabledEndpointResponse);

        Task<CloudReturnResult> ReplyToUpdateDisabledEndpointAsync(
            InstructionContext instructionContext,
            EndpointManagerUpdateDisabledEndpointResponse updateDisabledEndpointResponse);
    }
}
