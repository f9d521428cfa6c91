/*
 * Declares Windows service control: start and stop on remote hosts by address, check remote
 * installation with explicit credentials, and manage local services by name, including timeouts,
 * restart, start mode, status and executable path.
 */
using System.ServiceProcess;
using Lannoto.Contracts.Data.HostManagement;

namespace Lannoto.Contracts.Interfaces.HostManagement
{
    public interface IWindowsServiceProvider
    {
        void StartRemoteService(string hostAddress, string serviceName);

        void StopRemoteService(string hostAddress, string serviceName);

        /// <summary>
        /// Unlike the remote start and stop calls, this takes explicit username, password and
        /// domain.
        /// </summary>
        bool IsRemoteServiceInstalled(string machineIpOrHostName, string username, string password, string domain, string serviceName);

        bool IsServiceRunning(string serviceName);

        /// <summary>
        /// Local start and stop take a timeout in milliseconds; RestartService takes none.
        /// </summary>
        void StartService(string serviceName, int timeoutMilliseconds);

        void StopService(string serviceName, int timeoutMilliseconds);

        void RestartService(string serviceName);

        /// <summary>
        /// Uses the platform ServiceStartMode enum; the bool reports the outcome.
        /// </summary>
        bool SetServiceStartMode(string serviceName, ServiceStartMode serviceStartMode);

        ServiceStatus GetServiceStatus(string serviceName);

        string GetServiceExecutablePath(string serviceName);
    }
}
