using System.Reflection;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Providers.Vmware.Vddk.Proxy;

namespace Lannoto.Providers.Vmware.Vddk
{
    /// <summary>
    /// Static class used to provide appropriate IVddkManaged instances. Selects between the direct VDDK implementation or
    /// the proxy mode singleton for each VDDK call.
    /// </summary>
    public static class VddkInstanceProvider
    {
        /// <summary>
        /// Gets an IVddkManaged instance depending on the given managed process data. If the managed process data indicates
        /// that VDDK calls are to go through the VDDK managed process, a VddkManagedProcessProxy instance will be returned
        /// which is configured to work with the VDDK managed process. Otherwise, a VddkManagedDirect will be returned which
        /// will call the VddkManaged class directly passing through the calls.
        /// </summary>
        /// <param name="managedProcessData">Managed process configuration data.</param>
        /// <param name="diskUuid">UUID of the disk for which to obtain an IVddkManaged instance.</param>
        /// <param name="logProvider">Logging provider.</param>
        /// <returns>An appropriate IVddkManaged instance based on the given managed process data.</returns>
        public static IVddkManaged GetVddkManagedInstance(VmwareManagedProcessData managedProcessData, string diskUuid,
            ILogProvider logProvider)
        {
            // The method name is captured once and used as the trace tag for log entries.
            var methodName = MethodBase.GetCurrentMethod().Name;

            // The proxy is used when the mode is explicitly ManagedProcess, or when it is Auto but the
            // job is a CDP backup. Every other combination falls through to direct calls.
            if ((managedProcessData.VddkManagedProcessMode == VddkManagedProcessMode.Auto
                 && managedProcessData.CdpBackup) ||
                managedProcessData.VddkManagedProcessMode == VddkManagedProcessMode.ManagedProcess)
            {
                var ipcProxy = new VddkManagedClientProxyHelper<IVddkManagedIpc>(logProvider);
                // One endpoint per job and disk, e.g. job "42" and disk "abc" give "42-abc", so
                // each disk of a job has its own channel to the managed process.
                var endpointIdentifier = managedProcessData.JobId + "-" + diskUuid;
                logProvider.Trace(methodName, $"Endpoint identifier calculated as: {endpointIdentifier}");
                var connectionManager = new VddkManagedClientConnectionManager(endpointIdentifier);
                return new VddkManagedProcessProxy(managedProcessData, endpointIdentifier, ipcProxy, connectionManager,
                    logProvider);
            }

            // All direct callers share one singleton.
            return VddkManagedDirect.Instance;
        }
    }
}
