/*
 * Two extension methods translate a failed-connection reason between the engine's enum and the
 * contract's, each with one switch that matches members of the same name and sends anything
 * unmatched to Error. A round trip keeps every listed member except one:
 * HypervisorAgentVersionIncompatible goes out as IncompatibleVersion and comes back as
 * HostVersionIncompatible. Because the switches match by member rather than by number, a value
 * outside either enum's named members, such as a cast int, also lands on Error.
 */
using VmbReason = Lannoto.Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason;
using ContractReason = Lannoto.Contracts.Data.HostManagement.FailedHostConnectionReason;

namespace Lannoto.Services.Agent.Worker.Mappers {
    // The engine's providers report 100's reasons, the contract's replies (HostConnectionResponse)
    // carry 242's, which numbers its members differently: a reason crosses by its meaning.
    public static class FailedHostConnectionReasonMapper {
        public static ContractReason ToContract(this VmbReason reason) {
            switch (reason) {
                case VmbReason.Unknown: return ContractReason.Unknown;
                case VmbReason.None: return ContractReason.None;
                case VmbReason.NoResponse: return ContractReason.NoResponse;
                case VmbReason.FailedAuthentication: return ContractReason.FailedAuthentication;
                // Both version mismatches collapse into the contract's single IncompatibleVersion,
                // so the contract side can't tell a hypervisor agent mismatch from a host
                // mismatch.
                case VmbReason.HypervisorAgentVersionIncompatible:
                case VmbReason.HostVersionIncompatible: return ContractReason.IncompatibleVersion;
                case VmbReason.FreeEsxiNotSupported: return ContractReason.FreeEsxiNotSupported;
                case VmbReason.BackupAgentDisconnected: return ContractReason.BackupAgentDisconnected;
                case VmbReason.AlreadyManaged: return ContractReason.AlreadyManaged;
                case VmbReason.namenotresolved: return ContractReason.namenotresolved;
                case VmbReason.SoftwareNotStarted: return ContractReason.SoftwareNotStarted;
                case VmbReason.Banned: return ContractReason.Banned;
                case VmbReason.Unused: return ContractReason.Unused;
                case VmbReason.InvalidSsoCredentials: return ContractReason.InvalidSsoCredentials;
                case VmbReason.VmwareLoginFailed: return ContractReason.VmwareLoginFailed;
                case VmbReason.UnknownVmwareStatusCode: return ContractReason.UnknownVmwareStatusCode;
                case VmbReason.VmwareNotStarted: return ContractReason.VmwareNotStarted;
                // Reached by VmbReason.Error itself and by any member not listed above, all
                // answered as ContractReason.Error.
                default: return ContractReason.Error;
            }
        }

        /// <summary>
        /// Each listed case here is the exact inverse of the matching case in ToContract, except
        /// for the version reason.
        /// </summary>
        public static VmbReason ToVmb(this ContractReason reason) {
            switch (reason) {
                case ContractReason.Unknown: return VmbReason.Unknown;
                case ContractReason.None: return VmbReason.None;
                case ContractReason.NoResponse: return VmbReason.NoResponse;
                case ContractReason.FailedAuthentication: return VmbReason.FailedAuthentication;
                // The reverse of the collapse picks HostVersionIncompatible only, so a reason that
                // left as HypervisorAgentVersionIncompatible doesn't come back as itself.
                case ContractReason.IncompatibleVersion: return VmbReason.HostVersionIncompatible;
                case ContractReason.FreeEsxiNotSupported: return VmbReason.FreeEsxiNotSupported;
                case ContractReason.BackupAgentDisconnected: return VmbReason.BackupAgentDisconnected;
                case ContractReason.AlreadyManaged: return VmbReason.AlreadyManaged;
                case ContractReason.namenotresolved: return VmbReason.namenotresolved;
                case ContractReason.SoftwareNotStarted: return VmbReason.SoftwareNotStarted;
                case ContractReason.Banned: return VmbReason.Banned;
                case ContractReason.Unused: return VmbReason.Unused;
                case ContractReason.InvalidSsoCredentials: return VmbReason.InvalidSsoCredentials;
                case ContractReason.VmwareLoginFailed: return VmbReason.VmwareLoginFailed;
                case ContractReason.UnknownVmwareStatusCode: return VmbReason.UnknownVmwareStatusCode;
                case ContractReason.VmwareNotStarted: return VmbReason.VmwareNotStarted;
                // ContractReason.Error, and any unlisted or undefined value, comes back as
                // VmbReason.Error.
                default: return VmbReason.Error;
            }
        }
    }
}
