/*
 * Groups the endpoint SDK surfaces with an OnUnauthorised event. Access, Billing, Infrastructure,
 * Licensing and Reporting resolve from the imported Endpoint API namespace, so they are not the VM
 * backup interfaces of the same names. Helpers uses IEndpointSdkHelpers, which adds IsRegistered.
 */
using System;
using WelleRix.Sdk.Contracts.Interfaces.Api.Authentication;
using WelleRix.Sdk.Contracts.Interfaces.Socket;
using WelleRix.Sdk.Contracts.Interfaces.SocketReplies.Endpoint;
using WelleRix.Sdk.Contracts.Interfaces.Api.Endpoint;

namespace WelleRix.Sdk.Contracts.Interfaces.Sdk
{
    public interface IEndpointSdkProvider
    {
        public event Action OnUnauthorised;

        public IAccess Access { get; }
        public IAuthentication Authentication { get; }
        public IBilling Billing { get; }
        public IInfrastructure Infrastructure { get; }
        public ILicensing Licensing { get; }
        public IReporting Reporting { get; }
        public IEndpointSocketClient SocketClient { get; }
        public ISocketReplies SocketReplies { get; }
        public IEndpointSdkHelpers Helpers { get; }
    }
}
