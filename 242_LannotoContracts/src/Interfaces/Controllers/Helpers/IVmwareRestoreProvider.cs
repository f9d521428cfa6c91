/*
 * Declares the VMware side of a restore: preparation that reports a NIC warning flag, a stream per
 * virtual disk key, the restored machine id, the server time, and a release told whether the
 * restore succeeded.
 */
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Interfaces.Controllers.Helpers
{
    public interface IVmwareRestoreProvider
    {
        void PrepareRestore(out bool NicWarning);
        System.IO.Stream GetRestoreStream(string virtualDiskKey, HostOperatingSystemType hostOs);
        string GetRestoredVirtualMachineId();
        System.DateTime GetServerTime();
        void ReleaseRestore(bool successful);
    }
}
