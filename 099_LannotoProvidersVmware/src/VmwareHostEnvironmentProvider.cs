/*
 * Runs host-environment operations against a VMware host: connection tests, cluster and host
 * lookups, datastore, VM, disk and snapshot listings, power-state reads, power-off, deletion and
 * VSS support checks. Most public methods follow one pattern: they pick the username and password
 * from the host's or cluster's credential object by its CredentialType, open a SessionManager for
 * the address in a using block, hand the work to QueryOperation, StateOperation or
 * VirtualMachineHelper, log the result and return. Each session is disposed when its call ends, so
 * calls share no connection; the only shared state is the log provider set at construction. One
 * GetVirtualDisks overload instead parses a VM config file from disk without opening a session.
 * Failures reach the caller as exceptions carrying ALTERR codes, except in TestHostConnection,
 * which catches them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Services.Protocols;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.HostManagement.Vss;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Vmware.Helpers;

namespace Lannoto.Providers.Vmware
{
    /// <summary>
    /// Holds no per-host state, so one instance can serve any number of hosts; every call supplies
    /// its own Host or HostCluster and opens and closes its own session.
    /// </summary>
    public class VmwareHostEnvironmentProvider : IHostEnvironmentProvider
    {
        #region Fields
        /// <summary>
        /// A provider for writing out trace logs.
        /// </summary>
        private readonly ILogProvider logProvider;

        #endregion Fields


        #region Constructors

        //Constructor for VmwareHostEnvironmentProvider to create a logprovider if one isn't provided by the altarobackupservice.
        public VmwareHostEnvironmentProvider(ILogProvider logProvider = null)
        {
            // After construction the field is never null; when the caller passes no provider, Log
            // output goes to a BlankLogProvider.
            this.logProvider = logProvider ?? new BlankLogProvider();
        }

        #endregion Constructors

        #region Methods
        public void TestHostConnection(Host host, out bool successfulConnection, out FailedHostConnectionReason failureReason, out string hostName)
        {
            // The out parameters get their failure defaults first, so they hold defined values on
            // every exit path, including when an exception is caught.
            successfulConnection = false;
            failureReason = FailedHostConnectionReason.UnknownError;
            hostName = "Untitled Vmware Host";

            try
            {
                Log(string.Format("Connected Successfully"), MethodBase.GetCurrentMethod().Name);

                // GetHostName opens a real session, so this line is what actually tests the
                // address and credentials; if it throws, hostName keeps the placeholder set above.
                hostName = GetHostName(host);

                // This is reached only after GetHostName has returned, so a true result means a
                // session was opened and queried.
                successfulConnection = true;
            }
            catch (Exception ex)
            {
                Log("Connection test failed", MethodBase.GetCurrentMethod().Name, ex);
            }
            finally
            {
                // The finally block runs on every exit, so any failure inside the try is reported
                // as TimedOut whatever its real cause. The exception is logged and does not
                // reach the caller.
                if (!successfulConnection)
                    failureReason = FailedHostConnectionReason.TimedOut;
            }
        }

        /// <summary>
        /// Opens a short-lived session and asks QueryOperation for the host's name; callers such as
        /// TestHostConnection use it as a connectivity check.
        /// </summary>
        public string GetHostName(Host host)
        {

            string username;
            string password;
            // Only Network and UserAccount credentials are accepted; any other type is logged and
            // raises ALTERR_VMWAREHOSTENVIRONMENT_001 before any session is opened.
            switch (host.Credentials.CredentialType)
            {
                case Lannoto.Contracts.Data.Config.CredentialTypes.Network:
                    // The cast relies on CredentialType matching the object's runtime type; an
                    // object whose type disagrees with its CredentialType throws
                    // InvalidCastException here.
                    var networkCred = (NetworkCredential)host.Credentials;
                    username = networkCred.Username;
                    password = networkCred.Password;
                    break;
                case Lannoto.Contracts.Data.Config.CredentialTypes.UserAccount:
                    var userCred = (UserAccountCredential)host.Credentials;
                    username = userCred.Username;
                    password = userCred.Password;
                    break;
                default:
                    Log("CredentialType is neither Network nor UserAccount", MethodBase.GetCurrentMethod().Name);
                    throw new Exception("ALTERR_VMWAREHOSTENVIRONMENT_001");
            }

            // The using block disposes the session on both a normal return and an exception from
            // the query, so no session outlives the call.
            using (var sessionManager = new SessionManager(host.HostAddress, username, password, null))
            {
                var queryOperation = new QueryOperation(sessionManager);

                return queryOperation.GetHostName(host);
            }
        }

        /// <summary>
        /// Finds the cluster by host.HostName, not by the address used to connect, and returns a
        /// HostCluster with only ClusterName filled in.
        /// </summary>
        public HostCluster GetCluster(Host host)
        {
            string username;
            string password;
            switch (host.Credentials.CredentialType)
            {
                case Lannoto.Contracts.Data.Config.CredentialTypes.Network:
                    var networkCred = (NetworkCredential)host.Credentials;
                    username = networkCred.Username;
                    password = networkCred.Password;
                    break;
                case Lannoto.Contracts.Data.Config.CredentialTypes.UserAccount:
                    var userCred = (UserAccountCredential)host.Credentials;
                    username = userCred.Username;
                    password = userCred.Password;
                    break;
                default:
                    Log("CredentialType is neither Network nor UserAccount", MethodBase.GetCurrentMethod().Name);
                    throw new Exception("ALTERR_VMWAREHOSTENVIRONMENT_001");
            }

            using (var sessionManager = new SessionManager(host.HostAddress, username, password, null))
            {
                var queryOperation = new QueryOperation(sessionManager);
                var cluster = queryOperation.GetHostCluster(host.HostName);
                Log(string.Format("Cluster for this host is {0}", cluster), MethodBase.GetCurrentMethod().Name);
                // The result carries neither ClusterAddress nor Credentials, which
                // GetHostsInCluster reads, so a caller must set both before passing it on.
                return (new HostCluster { ClusterName = cluster });
            }
        }

        /// <summary>
        /// Unlike the host methods, this one connects with the cluster's own credentials at
        /// ClusterAddress and searches by ClusterName.
        /// </summary>
        public List<Host> GetHostsInCluster(HostCluster cluster)
        {
            string username;
            string password;
            switch (cluster.Credentials.CredentialType)
            {
                case Lannoto.Contracts.Data.Config.CredentialTypes.Network:
                    var networkCred = (NetworkCredential)cluster.Credentials;
                    username = networkCred.Username;
                    password = networkCred.Password;
                    break;
                case Lannoto.Contracts.Data.Config.CredentialTypes.UserAccount:
                    var userCred = (UserAccountCredential)cluster.Credentials;
                    username = userCred.Username;
                    password = userCred.Password;
                    break;
                default:
                    Log("CredentialType is neither Network nor UserAccount", MethodBase.GetCurrentMethod().Name);
                    throw new Exception("ALTERR_VMWAREHOSTENVIRONMENT_001");
            }
            using (var sessionManager = new SessionManager(cluster.ClusterAddress, username, password, null))
            {
                var queryOperation = new QueryOperation(sessionManager);
                var returnHosts = queryOperation.GetHostsInCluster(cluster.ClusterName);
                // Count is read on the returned list, so a null result would throw here before
                // anything is returned.
                Log(string.Format("This cluster contains {0} hosts", returnHosts.Count), MethodBase.GetCurrentMethod().Name);
                return returnHosts;
            }
        }

        /// <summary>
        /// Takes two hosts: sessionHost supplies the address and credentials for the connection,
        /// while datastoreHost is the host whose datastore names are asked for.
        /// </summary>
        public List<string> GetHostDatastores(Host sessionHost, Host datastoreHost)
        {
            string username;
            string password;
            switch (sessionHost.Credentials.CredentialType)
            {
                case Lannoto.Contracts.Data.Config.CredentialTypes.Network:
                    var networkCred = (NetworkCredential)sessionHost.Credentials;
                    username = networkCred.Username;
                    password = networkCred.Password;
                    break;
                case Lannoto.Contracts.Data.Config.CredentialTypes.UserAccount:
                    var userCred = (UserAccountCredential)sessionHost.Credentials;
                    username = userCred.Username;
                    password = userCred.Password;
                    break;
                default:
                    Log("CredentialType is neither Network nor UserAccount", MethodBase.GetCurrentMethod().Name);
                    throw new Exception("ALTERR_VMWAREHOSTENVIRONMENT_001");
            }
            using (var sessionManager = new SessionManager(sessionHost.HostAddress, username, password, null))
            {
                var queryOperation = new QueryOperation(sessionManager);
                var returnHosts = queryOperation.GetHostDatastores(datastoreHost);
                Log(string.Format("This cluster contains {0} hosts", returnHosts.Count), MethodBase.GetCurrentMethod().Name);
                return returnHosts;
            }
        }

        /// <summary>
        /// QueryOperation.GetVirtualMachines takes no host argument, so the result is whatever set
        /// of VMs the session at host.HostAddress exposes.
        /// </summary>
        public List<VirtualMachine> GetVirtualMachines(Host host)
        {
            string username;
            string password;
            switch (host.Credentials.CredentialType)
            {
                case Lannoto.Contracts.Data.Config.CredentialTypes.Network:
                    var networkCred = (NetworkCredential)host.Credentials;
                    username = networkCred.Username;
                    password = networkCred.Password;
                    break;
                case Lannoto.Contracts.Data.Config.CredentialTypes.UserAccount:
                    var userCred = (UserAccountCredential)host.Credentials;
                    username = userCred.Username;
                    password = userCred.Password;
                    break;
                default:
                    Log("CredentialType is neither Network nor UserAccount", MethodBase.GetCurrentMethod().Name);
                    throw new Exception("ALTERR_VMWAREHOSTENVIRONMENT_001");
            }

            using (var sessionManager = new SessionManager(host.HostAddress, username, password, null))
            {
                var queryOperation = new QueryOperation(sessionManager);
                var returnVms = queryOperation.GetVirtualMachines();
                // Each VM name is traced on its own line before the total, so for three VMs the
                // log holds three "Found" lines and then "Returning a total of 3".
                foreach (var returnVm in returnVms)
                {
                    Log(string.Format("Found VirtualMachine: {0}", returnVm.VirtualMachineName), MethodBase.GetCurrentMethod().Name);
                }

                Log(string.Format("Returning a total of {0} virtual machines", returnVms.Count), MethodBase.GetCurrentMethod().Name);
                return returnVms;
            }
        }

        /// <summary>
        /// Fetches the full VM list and returns only its size, so it costs as much as
        /// GetVirtualMachines and writes the same per-VM log lines.
        /// </summary>
        public int GetVirtualMachineCount(Host host)
        {
            string username;
            string password;
            switch (host.Credentials.CredentialType)
            {
                case Lannoto.Contracts.Data.Config.CredentialTypes.Network:
                    var networkCred = (NetworkCredential)host.Credentials;
                    username = networkCred.Username;
                    password = networkCred.Password;
                    break;
                case Lannoto.Contracts.Data.Config.CredentialTypes.UserAccount:
                    var userCred = (UserAccountCredential)host.Credentials;
                    username = userCred.Username;
                    password = userCred.Password;
                    break;
                default:
                    Log("CredentialType is neither Network nor UserAccount", MethodBase.GetCurrentMethod().Name);
                    throw new Exception("ALTERR_VMWAREHOSTENVIRONMENT_001");
            }

            using (var sessionManager = new SessionManager(host.HostAddress, username, password, null))
            {
                var queryOperation = new QueryOperation(sessionManager);
                var returnVms = queryOperation.GetVirtualMachines();
                foreach (var returnVm in returnVms)
                {
                    Log(string.Format("Found VirtualMachine: {0}", returnVm.VirtualMachineName), MethodBase.GetCurrentMethod().Name);
                }

                Log(string.Format("Returning a total of {0} virtual machines", returnVms.Count), MethodBase.GetCurrentMethod().Name);
                return returnVms.Count;
            }
        }

        /// <summary>
        /// Reads the disks of a VM through a live session, identifying the VM by
        /// VirtualMachineSystemId rather than by its name.
        /// </summary>
        public List<VirtualDisk> GetVirtualDisks(Host host, VirtualMachine vm)
        {
            string username;
            string password;
            switch (host.Credentials.CredentialType)
            {
                case Lannoto.Contracts.Data.Config.CredentialTypes.Network:
                    var networkCred = (NetworkCredential)host.Credentials;
                    username = networkCred.Username;
                    password = networkCred.Password;
                    break;
                case Lannoto.Contracts.Data.Config.CredentialTypes.UserAccount:
                    var userCred = (UserAccountCredential)host.Credentials;
                    username = userCred.Username;
                    password = userCred.Password;
                    break;
                default:
                    Log("CredentialType is neither Network nor UserAccount", MethodBase.GetCurrentMethod().Name);
                    throw new Exception("ALTERR_VMWAREHOSTENVIRONMENT_001");
            }

            using (var sessionManager = new SessionManager(host.HostAddress, username, password, null))
            {
                var queryOperation = new QueryOperation(sessionManager);
                var virtualDisks = queryOperation.GetVirtualDisks(vm.VirtualMachineSystemId);
                foreach (var virtualDisk in virtualDisks)
                {
                    Log(string.Format("Found VirtualDisk: {0}", virtualDisk.Label), MethodBase.GetCurrentMethod().Name);
                }

                Log(string.Format("Returning a total of {0} virtual disks", virtualDisks.Count), MethodBase.GetCurrentMethod().Name);
                return virtualDisks;
            }
        }

        /// <summary>
        /// Works offline from a VM configuration file on disk: no credentials are resolved and no
        /// session is opened.
        /// </summary>
        public List<VirtualDisk> GetVirtualDisks(Host host, string configFilePath)
        {
            var returnDisks = new List<VirtualDisk>();

            //Read the File from disk into a new MemoryStream, pass into DeserializeVirtualMachineConfig and then dispose
            using (var ms = new MemoryStream())
            {
                // The file is copied into a MemoryStream and the file stream is closed before
                // parsing, so the file handle is released even if deserialization then fails.
                using (var fs = new AltFileStream(configFilePath, AltFileStream.OpenMode.Read))
                {
                    // The buffer is sized to the whole file and filled by one Read call, with the
                    // length cast to int.
                    var data = new byte[fs.Length];
                    fs.Read(data, 0, (int)fs.Length);
                    ms.Write(data, 0, (int)fs.Length);
                }

                // The parsed configuration is read through info.hardware.device, so a config
                // without a hardware or device section gives no disk list.
                var info = VirtualMachineHelper.DeserializeVirtualMachineConfig(ms);

                //Changed from iterator to List for easier Linq. Not sure why it throws an ArgumentException
                var allDisks = info.hardware.device.OfType<VimApi.VirtualDisk>().ToList();

                // Each VimApi.VirtualDisk device becomes one result entry; a device with key 7 and
                // controllerKey 1 gives ID "7", DrivePath "7", DriveNumber 7 and ControllerNumber
                // 1.
                foreach (var disk in allDisks)
                {
                    returnDisks.Add(new VirtualDisk
                    {
                        Label = disk.deviceInfo.label,
                        ID = disk.key.ToString(CultureInfo.InvariantCulture),
                        ControllerNumber = disk.controllerKey,
                        DriveNumber = disk.key,
                        DrivePath = disk.key.ToString(CultureInfo.InvariantCulture),
                    });
                }
            }

            // If the configuration lists no disk devices, an empty list is returned rather than
            // null.
            return returnDisks;
        }

        /// <summary>
        /// Lists the snapshots of one VM, found by VirtualMachineSystemId, logging each snapshot
        /// name and then the total.
        /// </summary>
        public List<VirtualMachineSnapshot> GetVirtualMachineSnapshots(Host host, VirtualMachine vm)
        {
            string username;
            string password;
            switch (host.Credentials.CredentialType)
            {
                case Lannoto.Contracts.Data.Config.CredentialTypes.Network:
                    var networkCred = (NetworkCredential)host.Credentials;
                    username = networkCred.Username;
                    password = networkCred.Password;
                    break;
                case Lannoto.Contracts.Data.Config.CredentialTypes.UserAccount:
                    var userCred = (UserAccountCredential)host.Credentials;
                    username = userCred.Username;
                    password = userCred.Password;
                    break;
                default:
                    Log("CredentialType is neither Network nor UserAccount", MethodBase.GetCurrentMethod().Name);
                    throw new Exception("ALTERR_VMWAREHOSTENVIRONMENT_001");
            }

            using (var sessionManager = new SessionManager(host.HostAddress, username, password, null))
            {
                var queryOperation = new QueryOperation(sessionManager);
                var snapshots = queryOperation.GetVirtualMachineSnapshots(vm.VirtualMachineSystemId);
                foreach (var snapshot in snapshots)
                {
                    Log(string.Format("Found Virtual Machine Snapshot: {0}", snapshot.Name), MethodBase.GetCurrentMethod().Name);
                }

                Log(string.Format("Returning a total of {0} virtual machine snapshots", snapshots.Count), MethodBase.GetCurrentMethod().Name);
                return snapshots;
            }
        }

        /// <summary>
        /// Turns the host's raw power-state string into the VirtualMachineState enum.
        /// </summary>
        public VirtualMachineState GetVirtualMachineState(Host host, VirtualMachine vm)
        {
            string username;
            string password;
            switch (host.Credentials.CredentialType)
            {
                case Lannoto.Contracts.Data.Config.CredentialTypes.Network:
                    var networkCred = (NetworkCredential)host.Credentials;
                    username = networkCred.Username;
                    password = networkCred.Password;
                    break;
                case Lannoto.Contracts.Data.Config.CredentialTypes.UserAccount:
                    var userCred = (UserAccountCredential)host.Credentials;
                    username = userCred.Username;
                    password = userCred.Password;
                    break;
                default:
                    Log("CredentialType is neither Network nor UserAccount", MethodBase.GetCurrentMethod().Name);
                    throw new Exception("ALTERR_VMWAREHOSTENVIRONMENT_001");
            }

            using (var sessionManager = new SessionManager(host.HostAddress, username, password, null))
            {
                var queryOperation = new QueryOperation(sessionManager);
                var vmState = queryOperation.GetVirtualMachineState(vm.VirtualMachineSystemId);

                Log(string.Format("Virtual Machine {0} state is {1}", vm.VirtualMachineName, vmState), MethodBase.GetCurrentMethod().Name);
                // Matching is an exact, case-sensitive string comparison, and only "poweredOff"
                // and "poweredOn" are mapped.
                switch (vmState)
                {
                    case "poweredOff":
                        return VirtualMachineState.PoweredOff;
                    case "poweredOn":
                        return VirtualMachineState.PoweredOn;
                    default:
                        // Any other state throws, with the state and VM name joined to the code by
                        // "|^|"; state "x" on VM "vm1" gives
                        // "ALTERR_VMWAREHOSTENVIRONMENT_002|^|x|^|vm1".
                        throw new Exception("ALTERR_VMWAREHOSTENVIRONMENT_002|^|" + vmState + "|^|" + vm.VirtualMachineName);
                }

            }
        }

        /// <summary>
        /// Powers off a VM through StateOperation, passing the log provider on so the operation can
        /// write its own trace.
        /// </summary>
        public void ShutDownVirtualMachine(Host host, VirtualMachine vm)
        {
            string username;
            string password;
            switch (host.Credentials.CredentialType)
            {
                case Lannoto.Contracts.Data.Config.CredentialTypes.Network:
                    var networkCred = (NetworkCredential)host.Credentials;
                    username = networkCred.Username;
                    password = networkCred.Password;
                    break;
                case Lannoto.Contracts.Data.Config.CredentialTypes.UserAccount:
                    var userCred = (UserAccountCredential)host.Credentials;
                    username = userCred.Username;
                    password = userCred.Password;
                    break;
                default:
                    Log("CredentialType is neither Network nor UserAccount", MethodBase.GetCurrentMethod().Name);
                    throw new Exception("ALTERR_VMWAREHOSTENVIRONMENT_001");
            }

            using (var sessionManager = new SessionManager(host.HostAddress, username, password, null))
            {
                StateOperation.PowerOffVirtualMachine(sessionManager, vm.VirtualMachineSystemId, logProvider);
                // This line runs only if PowerOffVirtualMachine returned without throwing; a
                // failure reaches the caller without this message being logged.
                Log(string.Format("Virtual Machine {0} has been turned off", vm.VirtualMachineName), MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Deletes a VM by VirtualMachineSystemId through StateOperation; as with power-off, the
        /// success line is logged only if the call returns normally.
        /// </summary>
        public void DeleteVirtualMachine(Host host, VirtualMachine vm)
        {
            string username;
            string password;
            switch (host.Credentials.CredentialType)
            {
                case Lannoto.Contracts.Data.Config.CredentialTypes.Network:
                    var networkCred = (NetworkCredential)host.Credentials;
                    username = networkCred.Username;
                    password = networkCred.Password;
                    break;
                case Lannoto.Contracts.Data.Config.CredentialTypes.UserAccount:
                    var userCred = (UserAccountCredential)host.Credentials;
                    username = userCred.Username;
                    password = userCred.Password;
                    break;
                default:
                    Log("CredentialType is neither Network nor UserAccount", MethodBase.GetCurrentMethod().Name);
                    throw new Exception("ALTERR_VMWAREHOSTENVIRONMENT_001");
            }

            using (var sessionManager = new SessionManager(host.HostAddress, username, password, null))
            {
                StateOperation.DeleteVirtualMachine(sessionManager, vm.VirtualMachineSystemId, logProvider);
                Log(string.Format("Virtual Machine {0} has been deleted", vm.VirtualMachineName), MethodBase.GetCurrentMethod().Name);
            }
        }

        //Note that GetHost is returning an instance of the host class and not a boolean
        public Host GetHost(string hostAddress, string hostPort, Credential credential, string authenticationToken)
        {
            // The credential is always cast to UserAccountCredential, so any other Credential
            // subtype throws InvalidCastException before a connection is tried.
            var userAccountCredential = (UserAccountCredential)credential;
            // Only HostAddress and Credentials are set, and that is all GetVirtualMachines needs
            // to open a session.
            var returnHost = new Host
            {
                HostAddress = hostAddress,
                Credentials = userAccountCredential,
            };
            // Loading the VM list opens a session right away, so GetHost fails with the same
            // exceptions as GetVirtualMachines when the host cannot be reached or the login is
            // refused.
            returnHost.VirtualMachines = GetVirtualMachines(returnHost);
            return returnHost;
        }


        /// <summary>
        /// Opens a session, resolves the VM to a server-side object reference by UUID, and runs the
        /// pre-snapshot VSS check on it.
        /// </summary>
        public bool VssSupported(Host host, VirtualMachine vm, out NotSupportedReason notSupportedReason)
        {
            //Assume no issue first
            notSupportedReason = NotSupportedReason.NoIssue;

            string username;
            string password;
            switch (host.Credentials.CredentialType)
            {
                case Lannoto.Contracts.Data.Config.CredentialTypes.Network:
                    var networkCred = (NetworkCredential)host.Credentials;
                    username = networkCred.Username;
                    password = networkCred.Password;
                    break;
                case Lannoto.Contracts.Data.Config.CredentialTypes.UserAccount:
                    var userCred = (UserAccountCredential)host.Credentials;
                    username = userCred.Username;
                    password = userCred.Password;
                    break;
                default:
                    Log("CredentialType is neither Network nor UserAccount", MethodBase.GetCurrentMethod().Name);
                    throw new Exception("ALTERR_VMWAREHOSTENVIRONMENT_001");
            }
            using (var sessionManager = new SessionManager(host.HostAddress, username, password, null))
            {
                // The lookup and the check share one session, so the reference is used on the same
                // connection that produced it.
                var virtualMachineServerReference = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(sessionManager, vm.VirtualMachineSystemId);
                // The helper's out argument replaces the NoIssue default, so notSupportedReason
                // reflects the check and not the preset value.
                var returnBool = VirtualMachineHelper.CheckVssSupportPreSnapshot(logProvider, sessionManager, virtualMachineServerReference, out notSupportedReason);
                Log(returnBool ? "VM Supports VSS" : "VM Does not support VSS", MethodBase.GetCurrentMethod().Name);

                return returnBool;
            }
        }

        /// <summary>
        /// Returns the operating system type of the host.
        /// </summary>
        /// <param name="host"></param>
        /// <returns>The host operating system type</returns>
        public HostOperatingSystemType GetOperatingSystem(Host host)
        {
            // Returns a constant without contacting the host, so it succeeds even when the host is
            // unreachable.
            return HostOperatingSystemType.VMware;
        }

        #endregion Methods

        #region Helpers

        /// <summary>
        /// Writes to the service log and, if we're using the service as an executable, also writes out to the console.
        /// </summary>
        /// <param name="text">Log data</param>
        private void Log(string text, string methodName, Exception ex = null)
        {
            // Returns early when no provider is set, so logging never throws a
            // NullReferenceException.
            if (logProvider == null)
                return;


            // Each entry is labelled with the runtime type name and the calling method's name,
            // which callers pass as MethodBase.GetCurrentMethod().Name; the exception overload is
            // used only when one is given.
            if (ex == null)
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), text);
            else
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), text, ex);


            // The console echo happens only in an interactive process and prints just the text,
            // with no label or exception details.
            if (Environment.UserInteractive)
                Console.WriteLine(text);
        }

        #endregion Helpers
    }
}
