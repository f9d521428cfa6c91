/*
 * Groups the physical server SDK surfaces with an OnUnauthorised event. Access, Billing,
 * Infrastructure, Licensing and Reporting resolve from the imported PhysicalServer API namespace,
 * not the VM backup one. Helpers uses IPhysicalServerSdkHelpers, which includes IsRegistered.
 */
using System;
using WelleRix.Sdk.Contracts.Interfaces.Api.Authentication;
using WelleRix.Sdk.Contracts.Interfaces.Socket;
using WelleRix.Sdk.Contracts.Interfaces.SocketReplies.PhysicalServer;
using WelleRix.Sdk.Contracts.Interfaces.Api.PhysicalServer;

namespace WelleRix.Sdk.Contracts.Interfaces.Sdk
{
    public interface IPhysicalServerSdkProvider
    {
        public event Action OnUnauthorised;

        public IAccess Access { get; }
        public IAuthentication Authentication { get; }
        public IBilling Billing { get; }
        public IInfrastructure Infrastructure { get; }
        public ILicensing Licensing { get; }
        public IReporting Reporting { get; }
        public IPhysicalServerSocketClient SocketClient { get; }
        public ISocketReplies SocketReplies { get; }
        public IPhysicalServerSdkHelpers Helpers { get; }
    }
}
