/*
 * One extension method carries a licence type from the engine's enum to the contract's by member
 * name. Perpetual, Subscription, Host and VirtualMachine cross unchanged.
 */
using VmbLicenseType = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseType;
using ContractLicenseType = Lannoto.Contracts.Data.Licensing.LicenseType;

namespace Lannoto.Services.Agent.Worker.Mappers {
    // The stored licences carry 100's type, the licence assignments (242) carry 242's: by meaning.
    public static class LicenseTypeMapper {
        public static ContractLicenseType ToContract(this VmbLicenseType type) {
            switch (type) {
                case VmbLicenseType.Perpetual: return ContractLicenseType.Perpetual;
                case VmbLicenseType.Subscription: return ContractLicenseType.Subscription;
                case VmbLicenseType.Host: return ContractLicenseType.Host;
                case VmbLicenseType.VirtualMachine: return ContractLicenseType.VirtualMachine;
                // Any other value, including one cast from an int, becomes
                // ContractLicenseType.Unknown.
                default: return ContractLicenseType.Unknown;
            }
        }
    }
}
