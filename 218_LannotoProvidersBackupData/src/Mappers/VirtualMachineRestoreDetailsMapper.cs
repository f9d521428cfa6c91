/*
 * Converts cloud storage virtual machine details into the backup data restore details, copying
 * identity fields directly and filling placeholders when host information is absent.
 */
using RenvaNor.Contracts.CloudStorage.Data;
using MSData = Lannoto.Contracts.Data.BackupData;
using System;

namespace Lannoto.Providers.BackupData.Mappers {
    public static class VirtualMachineRestoreDetailsMapper {
        /// <summary>
        /// A null vmDetails throws NullReferenceException on the first property read; SourcePath
        /// takes whatever vmDetails.ToString() returns.
        /// </summary>
        public static MSData.VirtualMachineRestoreDetails ToVirtualMachineRestoreDetails(this CloudVirtualMachineDetails vmDetails) {
            return new MSData.VirtualMachineRestoreDetails {
                ClusterId = vmDetails.ClusterId,
                VirtualMachineSystemId = vmDetails.VirtualMachineSystemId,
                VirtualMachineName = vmDetails.VirtualMachineName,
                HostId = vmDetails.HostId ?? Guid.Empty.ToString(),
                HostName = vmDetails.HostName ?? "Unknown host",
                SourcePath = vmDetails.ToString()
            };
        }
    }
}
