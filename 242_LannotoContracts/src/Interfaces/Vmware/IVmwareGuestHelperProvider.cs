/*
 * Shadow copy and backup-complete calls each return a log file path through an out parameter,
 * alongside operation details or an exception; KeepAlive and IsHelperResponsive cover the helper's
 * liveness.
 */
using System;
using static Lannoto.Contracts.Data.Vmware.GuestHelper;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Interfaces.Vmware
{
    public interface IVmwareGuestHelperProvider : IDisposable
    {
        void PerformShadowCopy(bool tryAgentFirst, bool userSpecifiedCrashConsistent, out string logFilePath, out OperationDetails operationDetails);
        void BackupComplete(bool backupSuccess, out string logFilePath, out Exception error);
        VssAgentStatus CheckServiceStatus(out Exception exception);

        void KeepAlive();
        bool IsHelperResponsive();
    }
}
