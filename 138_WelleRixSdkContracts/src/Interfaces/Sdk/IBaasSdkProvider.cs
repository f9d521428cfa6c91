/*
 * Groups the BaaS SDK surfaces: socket client and replies, authentication, access, reporting,
 * setting and helpers, plus an OnUnauthorised event. IAccess and IReporting resolve through the
 * imported Baas and Authentication namespaces, not VmBackup.
 */
using System;
using WelleRix.Sdk.Contracts.Interfaces.Socket;
using WelleRix.Sdk.Contracts.Interfaces.SocketReplies.Baas;
using WelleRix.Sdk.Contracts.Interfaces.Api.Authentication;
using WelleRix.Sdk.Contracts.Interfaces.Api.Baas;

namespace WelleRix.Sdk.Contracts.Interfaces.Sdk
{
    public interface IBaasSdkProvider
    {
        public IBaasSocketClient SocketClient { get; }
        public ISocketReplies SocketReplies { get; }
        public IAuthentication Authentication { get; }
        public IAccess Access { get; }
        public IReporting Reporting { get; }
        public ISetting Setting { get; }
        public IHelpers Helpers { get; }

        public event Action OnUnauthorised;
    }
}
