/*
 * Groups the VM backup SDK surfaces from the VmBackup API namespace, adding Configuration and
 * declaring no unauthorised event. Helpers is the only member with a setter, so a caller can
 * replace the IVmBackupSdkHelpers instance.
 */
using WelleRix.Sdk.Contracts.Interfaces.Api.VmBackup;
using WelleRix.Sdk.Contracts.Interfaces.Api.Authentication;
using WelleRix.Sdk.Contracts.Interfaces.Socket;
using WelleRix.Sdk.Contracts.Interfaces.SocketReplies.VmBackup;

namespace WelleRix.Sdk.Contracts.Interfaces.Sdk
{
    public interface IVmBackupSdkProvider
    {
        public IVmBackupSocketClient SocketClient { get; }
        public ISocketReplies SocketReplies { get; }
        public IAccess Access { get; }
        public IBilling Billing { get; }
        public IConfiguration Configuration { get; }
        public IInfrastructure Infrastructure { get; }
        public IAuthentication Authentication { get; }
        public ILicensing Licensing { get; }
        public IReporting Reporting { get; }
        public IVmBackupSdkHelpers Helpers { get; set; }
    }
}
