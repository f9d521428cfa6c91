/*
 * Starts, stops, restarts and inspects Windows services, either on another host through WMI
 * queries against Win32_Service in root\cimv2, or locally through ServiceController. The WMI
 * methods build a WQL query from the escaped service name and match the returned Name
 * case-insensitively before acting. Remote start and stop wait a fixed time instead of polling,
 * while local start and stop wait on the controller for the target status within a timeout.
 * RestartService composes the local calls, and nothing is kept between calls.
 */
using System;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using Lannoto.Base.Utilities.Networking;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces.HostManagement;

namespace Lannoto.Providers.HostManagement
{
    public class WindowsServiceProvider : IWindowsServiceProvider
    {
        /// <summary>
        /// Start a remote service
        /// </summary>
        /// <param name="hostAddress">IP Address of the host</param>
        /// <param name="serviceName">Service name</param>
        public void StartRemoteService(string hostAddress, string serviceName)
        {
            // Runs under the caller's own identity, since no ConnectionOptions are passed; for
            // host srv1 the scope becomes \\srv1\root\cimv2.
            string scope = string.Format("\\\\{0}\\root\\cimv2", hostAddress);
            string query = string.Format("select * from Win32_Service where Name = '{0}'", EscapeWqlString(serviceName));
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            foreach (ManagementObject service in searcher.Get())
            {
                // The query already filters on Name; this repeats the match ignoring case, and
                // each matching object is started in turn.
                if (service["Name"].ToString().Equals(serviceName, StringComparison.OrdinalIgnoreCase))
                {
                    // StartService returns as soon as the request is accepted; the fixed ten
                    // second pause gives the service time to come up, since no status is polled.
                    // 10 means the service is already running.
                    uint startResult = Convert.ToUInt32(service.InvokeMethod("StartService", null));
                    // Any other nonzero code raises an exception, so the pause is skipped.
                    if (startResult != 0 && startResult != 10)
                    {
                        throw new Exception(string.Format("StartService for {0} returned {1}", serviceName, startResult));
                    }
                    Thread.Sleep(10000);
                }
            }
        }

        /// <summary>
        /// Stop a remote service
        /// </summary>
        /// <param name="hostAddress">IP Address of the host</param>
        /// <param name="serviceName">Service name</param>
        public void StopRemoteService(string hostAddress, string serviceName)
        {
            string scope = string.Format("\\\\{0}\\root\\cimv2", hostAddress);
            string query = string.Format("select * from Win32_Service where Name = '{0}'", EscapeWqlString(serviceName));
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            foreach (ManagementObject service in searcher.Get())
            {
                if (service["Name"].ToString().Equals(serviceName, StringComparison.OrdinalIgnoreCase))
                {
                    // As with starting, the ten second pause stands in for waiting on the Stopped
                    // state. 6 means the service is not running.
                    uint stopResult = Convert.ToUInt32(service.InvokeMethod("StopService", null));
                    // Any code other than 0 or 6 raises an exception before the pause.
                    if (stopResult != 0 && stopResult != 6)
                    {
                        throw new Exception(string.Format("StopService for {0} returned {1}", serviceName, stopResult));
                    }
                    Thread.Sleep(10000);
                }
            }
        }

        /// <summary>
        /// Check if a remote service is installed.
        /// </summary>
        /// <param name="machineIpOrHostName">The remote machine to check</param>
        /// <param name="username">Username</param>
        /// <param name="password">Password</param>
        /// <param name="domain">Domain Domain</param>
        /// <param name="serviceName">Service name</param>
        /// <returns>True, if the service is installed on the machine</returns>
        public bool IsRemoteServiceInstalled(string machineIpOrHostName, string username, string password, string domain,
                                             string serviceName)
        {
            ConnectionOptions connectionOptions = new ConnectionOptions
                                                      {
                                                          Username = !string.IsNullOrEmpty(domain) ? domain + "\\" + username : username,
                                                          Password = password
                                                      };
            ManagementObjectSearcher searcher;
            string managementQuery = string.Format("select * from Win32_Service where Name = '{0}'", EscapeWqlString(serviceName));
            string managementScope;
            // Remote hosts get an explicit scope carrying the credentials and are connected up
            // front, so a failed login or unreachable host surfaces at Connect rather than during
            // the query.
            if (!NetworkingUtilities.IsLocalIpAddress(machineIpOrHostName))
            {
                managementScope = string.Format("\\\\{0}\\root\\cimv2", machineIpOrHostName);

                // Set the connection options
                ManagementScope mgmtScope = new ManagementScope(managementScope, connectionOptions);
                mgmtScope.Connect();

                searcher = new ManagementObjectSearcher(mgmtScope, new ObjectQuery(managementQuery));
            }
            else // local connection
            {
                // The credentials built above are not used here; the searcher is built from the
                // scope path alone.
                managementScope = string.Format("\\\\{0}\\root\\cimv2", machineIpOrHostName);
                searcher = new ManagementObjectSearcher(managementScope, managementQuery);
            }

            // Returns on the first name match; an empty result set falls through to false.
            foreach (ManagementObject service in searcher.Get())
            {
                if (service["Name"].ToString().Equals(serviceName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public bool IsServiceRunning(string serviceName)
        {
            var serviceController = new ServiceController(serviceName);
            // Any state other than Running, including StartPending or Paused, gives false.
            return serviceController.Status == ServiceControllerStatus.Running;
        }

        public void StartService(string serviceName, int timeoutMilliseconds)
        {
            var serviceController = new ServiceController(serviceName);
            var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
            serviceController.Start();
            // Start returns once the request is sent; WaitForStatus throws a TimeoutException if
            // Running is not reached within timeoutMilliseconds.
            serviceController.WaitForStatus(ServiceControllerStatus.Running, timeout);
        }

        public void StopService(string serviceName, int timeoutMilliseconds)
        {
            var serviceController = new ServiceController(serviceName);
            var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
            serviceController.Stop();
            serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
        }

        public void RestartService(string serviceName)
        {
            // Stop is called only for a Running service, with up to 180000 ms to reach Stopped; a
            // service in any other state goes straight to StartService, which allows 30000 ms, and
            // a further 3 second pause follows.
            if (IsServiceRunning(serviceName))
            {
                StopService(serviceName, 180000);
            }
            StartService(serviceName, 30000);            
            Thread.Sleep(3000);
        }

        public ServiceStatus GetServiceStatus(string serviceName)
        {
            var serviceController = new ServiceController(serviceName);

            // IsStopped is true for every state other than Running, so a paused or pending service
            // counts as stopped.
            return new ServiceStatus
                       {
                           IsStopped = !(serviceController.Status == ServiceControllerStatus.Running),
                           StartMode = serviceController.StartType
                       };
        }

        public string GetServiceExecutablePath(string serviceName)
        {
            // Queries the default WMI scope of the local machine; SingleOrDefault throws if more
            // than one row comes back, and no row gives the exception below.
            ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_Service WHERE Name = '" + EscapeWqlString(serviceName) + "'");
            ManagementObject service = mos.Get().Cast<ManagementObject>().SingleOrDefault();
            if (service == null)
            {
                throw new Exception("Service not found");
            }
            // Quotes become spaces before trimming, so "C:\Svc\app.exe" -k becomes C:\Svc\app.exe
            // -k with any arguments kept.
            return (service["PathName"] as string).Replace('"', ' ').Trim();
        }

        public bool SetServiceStartMode(string serviceName, ServiceStartMode serviceStartMode)
        {
            // The name is escaped for a double-quoted object path key: backslashes are doubled and
            // double quotes get a backslash, so a"b becomes a\"b.
            using (ManagementObject manObj = new ManagementObject(string.Format("Win32_Service.Name=\"{0}\"", serviceName?.Replace("\\", "\\\\").Replace("\"", "\\\""))))
            {
                // Passes the enum member name, such as Automatic or Disabled, as the new mode; the
                // result is true only when the WMI return code is 0.
                return Convert.ToUInt32(manObj.InvokeMethod("ChangeStartMode", new object[] { Enum.GetName(typeof(ServiceStartMode), serviceStartMode) })) == 0;
            }
        }

        /// <summary>
        /// Doubles backslashes first and then escapes single quotes, so the backslash added for a
        /// quote is not doubled again: O'x\y becomes O\'x\\y. Null passes through as null.
        /// </summary>
        private static string EscapeWqlString(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
