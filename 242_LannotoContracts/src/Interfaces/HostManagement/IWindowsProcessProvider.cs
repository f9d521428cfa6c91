/*
 * Declares remote process control by host address and process name: stop, start, and check whether
 * it is running.
 */
namespace Lannoto.Contracts.Interfaces.HostManagement
{
    public interface IWindowsProcessProvider
    {
        void StopRemoteProcess(string hostAddress, string processName);

        void StartRemoteProcess(string hostAddress, string processName);

        bool IsRemoteProcessRunning(string hostAddress, string processName);
    }
}
