/*
 * Runs vSphere queries for a host: the vCenter address, host discovery, snapshot presence, host
 * version, VM hardware version and datastore free space. Each public query opens a new session
 * through CreateSession, runs one QueryOperation on it, and disposes the session in a using block,
 * even when the query throws. No session is kept between calls. Log builds a type and method label
 * and writes through the log provider, which the first constructor falls back to BlankLogProvider
 * when none is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Providers.Vmware.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Vim25Api;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;

namespace Lannoto.Providers.Vmware.HostEnvironment
{
    public class VSphereEnvironmentProvider : IVSphereEnvironmentProvider
    {
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Only the first constructor sets this field; after the second constructor it stays null.
        /// </summary>
        private readonly IProviderFactory providerFactory;

        public VSphereEnvironmentProvider(IProviderFactory providerFactory,
            ILogProvider logProvider)
        {
            if (providerFactory == null)
                throw new ArgumentNullException(nameof(providerFactory));

            this.providerFactory = providerFactory;
            // A null log provider is replaced with BlankLogProvider, so logging calls never have
            // to deal with a missing provider.
            this.logProvider = logProvider ?? new BlankLogProvider();
        }

        public VSphereEnvironmentProvider(ILogProvider logProvider)
        {
            // Unlike the first constructor, this one rejects a null log provider and does not set
            // providerFactory.
            if (logProvider == null)
                throw new ArgumentNullException(nameof(logProvider));

            this.logProvider = logProvider ?? new BlankLogProvider();
        }

        /// <summary>
        /// The vCenter server that manages the ESXi host; empty when the host is not managed.
        /// </summary>
        public string GetVCenterAddress(HostBase host)
        {
            using (var session = CreateSession(host))
            {
                // The session is disposed as the using block exits, after the query result has
                // been returned.
                return new QueryOperation(session).GetHostManagementServerIp();
            }
        }

        public List<Host> DiscoverVCenterEnvironment(HostBase host)
        {
            using (var session = CreateSession(host))
            {
                return new QueryOperation(session).GetHosts();
            }
        }

        public bool SnapshotExists(HostBase host, VirtualMachineBase virtualMachine)
        {
            // The check runs before CreateSession, so bad input never opens a connection.
            if (virtualMachine == null)
                throw new ArgumentNullException(nameof(virtualMachine));

            using (var session = CreateSession(host))
            {
                // Snapshots are looked up by the VM's VirtualMachineSystemId.
                return new QueryOperation(session).SnapshotsExist(virtualMachine.VirtualMachineSystemId);
            }
        }

        public string GetHostVersion(HostBase host)
        {
            using (var session = CreateSession(host))
            {
                // The host is passed to the query as well as being used to open the session.
                return new QueryOperation(session).GetHostVersion(host);
            }
        }

        public string GetVirtualMachineHardwareVersion(HostBase host, VirtualMachineBase virtualMachine)
        {
            if (virtualMachine == null)
                throw new ArgumentNullException(nameof(virtualMachine));

            using (var session = CreateSession(host))
            {
                return new QueryOperation(session).GetVirtualMachineHardwareVersion(virtualMachine.VirtualMachineSystemId);
            }
        }

        /// <summary>
        /// Free space in bytes of the named datastore.
        /// </summary>
        public long GetDatastoreFreeSpace(HostBase host, string datastoreName)
        {
            using (var session = CreateSession(host))
            {
                return new QueryOperation(session).GetDatastoreFreeSpace(datastoreName);
            }
        }

        private SessionManager CreateSession(HostBase host)
        {
            // The null-conditional operator stops the log line itself from throwing on a null
            // host; with a null host the message ends after "Connecting to ".
            Log("Connecting to " + host?.HostAddress, nameof(CreateSession));
            return HostSessionHelper.CreateSession(host, logProvider);
        }

        #region HostEnvironmentProvider

        /// <summary>
        /// The label is built from the runtime type name plus the given method name. Callers pass
        /// nameof values, so those names stay correct after a rename.
        /// </summary>
        private void Log(string text, string methodName, Exception ex = null)
        {
            if (logProvider == null)
                return;

            if (ex == null)
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), methodName), text);
            else
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), methodName), text, ex);

            // Echoes the text to the console only in a user-interactive process.
            if (Environment.UserInteractive)
                Console.WriteLine(text);
        }

        #endregion
    }
}
