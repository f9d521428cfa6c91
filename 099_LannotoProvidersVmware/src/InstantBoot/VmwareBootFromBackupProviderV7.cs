/*
 * Boots a virtual machine straight from a deduplicated backup: its disks are served over iSCSI
 * from this machine to a vSphere host, and a temporary VM is registered whose disks map to those
 * LUNs. The constructor does the repository work: it reads the tracking file, extracts the merged
 * mapping database, loads the saved VM configuration and lists the backed-up disk files. Start
 * opens a vSphere session and wraps each disk in a one-pass stream, a differencing stream and an
 * image. It then starts the iSCSI server, adds a static target to the host's first iSCSI adapter,
 * rewrites disk backings to raw device mappings, and creates and powers on the VM. Callers then
 * attach restored streams by disk key, start merges, wait for or request power-off, and finally
 * call Dispose, which removes the VM, target, server, streams, timer, temp folder and session in
 * that order. Most vSphere calls run under vsphereSync, which the 60-second keepalive timer
 * callback also takes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Xml;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.Disk;
using Lannoto.Base.Utilities.Network;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Jobs;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Deduplication.Data;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Stores.Databases.TrackingFile;
using Lannoto.Providers.Deduplication.Streams;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.Vmware.Helpers;
using DiskAccessLibrary;
using Vim25Api;
using IPAddressExtensions = Lannoto.Base.Utilities.Network.IPAddressExtensions;
using TaskHelper = Lannoto.Providers.Vmware.Helpers.TaskHelper;

namespace Lannoto.Providers.Vmware.InstantBoot
{
    /// <summary>
    /// One instance serves one instant boot of one backup version. The constructor prepares
    /// repository data, Start builds and powers on the VM, and Dispose undoes everything Start
    /// created. A retry is possible until the first merge starts; IsRetryable and
    /// CleanupRestoreStreamsForRetry both read mergeStarted for that.
    /// </summary>
    public class VmwareBootFromBackupProviderV7 : IVmwareBootFromBackupProvider, IDisposable
    {
        /// <summary>
        /// Created at the start of Start and null until then; Dispose checks for null before
        /// disposing it, and kaCallback reads it on the timer thread.
        /// </summary>
        private SessionManager vsphereSession;
        private readonly ILogProvider logger;
        private readonly InstantBootParameters parameters;
        private readonly VirtualMachineConfigInfo vmConfig;
        /// <summary>
        /// Fires kaCallback every 60 seconds after a 60-second first delay. It is stopped and
        /// disposed under vsphereSync in Dispose, so it never runs past the session it uses.
        /// </summary>
        private Timer vsphereKeepaliveTimer;
        private readonly IProviderFactory factory;
        /// <summary>
        /// Holds the extracted mapping database, the lifetime file and one .diff file per disk. It
        /// is disposed in Dispose only after the disk connections that read these files are closed.
        /// </summary>
        private readonly IDisposableTemporaryFolderProvider tempFolder;
        /// <summary>
        /// Host storage system used for adding and removing static targets and for rescans. Set in
        /// Start and read again by RemoveTargetAndRescanHBA during cleanup.
        /// </summary>
        private ManagedObjectReference storageMO;
        /// <summary>
        /// First iSCSI adapter of the host. Set in Start and replaced after every rescan in
        /// GetTopologyTarget, so its device name and configured targets reflect the latest host
        /// state.
        /// </summary>
        private HostInternetScsiHba iscsiAdapter;
        private ISCSI.ISCSIServer iscsiServer;
        /// <summary>
        /// Static targets configured on the adapter, as read after the last rescan;
        /// RemoveTargetAndRescanHBA filters them by iqn.
        /// </summary>
        private HostInternetScsiHbaStaticTarget[] staticTargets;
        /// <summary>
        /// Reference to the created VM. It stays null until creation succeeds, and Dispose powers
        /// off and deletes the VM only when it is set.
        /// </summary>
        private ManagedObjectReference RestoreVirtualMachineMor;
        /// <summary>
        /// Target name built in Start from the configured IQN, a colon and a new GUID. Every lookup
        /// of the static target and the topology target compares against it, so each boot's entries
        /// are told apart by name.
        /// </summary>
        private string iqn;
        /// <summary>
        /// Serializes vSphere calls between the caller's thread and the keepalive timer thread. C#
        /// locks are reentrant, so a method that holds it may call helpers that take it again on
        /// the same thread.
        /// </summary>
        private readonly object vsphereSync = new object();
        /// <summary>
        /// Becomes true in StartMerge before the merge runs and is never reset; from then on
        /// IsRetryable returns false and CleanupRestoreStreamsForRetry throws.
        /// </summary>
        private bool mergeStarted = false;
        /// <summary>
        /// One entry per disk that has a backup file, in the order the disks appear in the saved
        /// config. After invalid entries are removed, an entry's index is used as its iSCSI LUN
        /// number when disk backings are rewritten.
        /// </summary>
        private readonly List<Connection> connections = new List<Connection>();
        private readonly RepositoryProvider repoProvider;
        /// <summary>
        /// File paths read from the mapping database in the constructor. Start matches each disk to
        /// the first entry whose path ends with the disk UUID plus .vmdk.
        /// </summary>
        private readonly LannotoTuple<string, int>[] backupfiles;
        /// <summary>
        /// Path of the merged mapping database in the temp folder. The MappingDatabase in the
        /// constructor and every OnePassStreamV7 opened in Start read it.
        /// </summary>
        private readonly string tempMappingPath;
        private readonly BackupLocation backupLocation;
        private readonly string customerID;
        private readonly string clusterID;
        private readonly string vmID;
        private readonly DateTime version;
        /// <summary>
        /// Null when no decryption key was supplied; it is passed unchanged to every repository
        /// fetch and to every disk stream.
        /// </summary>
        private readonly EncryptionKey encryptionKey;
        /// <summary>
        /// Set at the very end of Dispose; while it is true, further Dispose calls only log and
        /// return.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Shortcut for logging without an exception.
        /// </summary>
        private void L(string methodName, string message, params object[] parameters)
        {
            L(methodName, null, message, parameters);
        }

        /// <summary>
        /// Prefixes the message with a fixed tag and the method name, formats it with
        /// string.Format, and traces it with or without the exception. When the process runs
        /// interactively, the same text also goes to the console. The message is always treated as
        /// a format string, so literal braces in it are read as placeholders. Nothing is logged
        /// while logger is null.
        /// </summary>
        private void L(string methodName, Exception ex, string message, params object[] parameters)
        {
            if (logger == null) return;

            string fullMessage = "VMW_INSTANTBOOT: " + methodName + ": " + string.Format(message, parameters);
            if (ex == null)
            {
                logger.Trace(logger.GetTypeMethodLabel(this.GetType().ToString(), methodName), fullMessage);
            }
            else
            {
                logger.Trace(logger.GetTypeMethodLabel(this.GetType().ToString(), methodName), fullMessage, ex);
            }

            if (Environment.UserInteractive)
            {
                Console.WriteLine(fullMessage);
            }
        }

        /// <summary>
        /// Only starts the creation task and returns the task reference, not the VM. Start passes
        /// the result to TaskHelper.WaitForTaskAndGetMor to get the VM reference. Any failure is
        /// logged and replaced by a coded exception that does not carry the original as inner
        /// exception.
        /// </summary>
        private ManagedObjectReference CreateVM_Task(ManagedObjectReference vmFolderMor, VirtualMachineConfigSpec configSpec, ManagedObjectReference resourcePoolMor, ManagedObjectReference childHostMor)
        {
            try
            {
                lock (vsphereSync)
                {
                    return vsphereSession.VimService.CreateVM_Task(vmFolderMor, configSpec, resourcePoolMor, childHostMor);
                }
            }
            catch (Exception e)
            {
                L("CreateVM_Task", e, "Vsphere exception");
                throw new Exception("ALTERR_INSTANTBOOT_VMW_001");
            }
        }

        /// <summary>
        /// Reads runtime.powerState of RestoreVirtualMachineMor through the property collector and
        /// returns the first power-state value in the result. Both internal throws sit inside the
        /// try, so every failure reaches the caller as the VMW_003 code, with the cause only in the
        /// log.
        /// </summary>
        private VirtualMachinePowerState GetVmPowerState()
        {
            // this check is done after we have opened the restore stream, so we can't check for vsphere locking in this method 
            try
            {
                ManagedObjectReference _service_propCol = vsphereSession.ServiceContent.propertyCollector;

                var props = new PropertySpec[1] { new PropertySpec() { type = "VirtualMachine", pathSet = new string[] { "runtime.powerState" } } };
                // props has one element, so the Select yields exactly one ObjectSpec, the one for
                // the restore VM.
                var specs = new PropertyFilterSpec[1] { new PropertyFilterSpec() { objectSet = props.Select(x => new ObjectSpec() { obj = RestoreVirtualMachineMor }).ToArray(), propSet = props } };
                var request = new RetrievePropertiesExRequest(_service_propCol, specs, new RetrieveOptions());
                var retrieveResult = vsphereSession.VimService.RetrievePropertiesEx(request).returnval;
                if (retrieveResult == null)
                {
                    throw new Exception("Could not load vm power state");
                }
                // The loop returns on its first match. Reaching the throw below means the result
                // held no power-state value at all.
                foreach (var powerState in retrieveResult.objects.Where(oc => oc.propSet != null).SelectMany(oc => oc.propSet, (oc, dp) => new { oc, dp }).Where(a => a.dp.val is VirtualMachinePowerState).Select(a => a.dp))
                {
                    return (VirtualMachinePowerState)powerState.val;
                }

                throw new Exception("ALTERR_INSTANTBOOT_VMW_002");
            }
            catch (Exception e)
            {
                L("GetVmPowerState", e, "Vsphere exception");
                throw new Exception("ALTERR_INSTANTBOOT_VMW_003");
            }
        }

        /// <summary>
        /// Waits for the whole power-on task while holding vsphereSync, so the keepalive callback
        /// and other locked calls stay blocked until the task ends.
        /// </summary>
        private void PowerOnVm(ManagedObjectReference vmMO, ManagedObjectReference hostMO)
        {
            try
            {
                lock (vsphereSync)
                {
                    TaskHelper.WaitForTask(vsphereSession, vsphereSession.VimService.PowerOnVM_Task(vmMO, hostMO), logger);
                }
            }
            catch (Exception e)
            {
                L("PowerOnVm", e, "Vsphere exception");
                throw new Exception("ALTERR_INSTANTBOOT_VMW_004");
            }
        }

        /// <summary>
        /// Waits for the power-off task under the lock. Dispose calls it and logs its failures, for
        /// example when the VM is already off.
        /// </summary>
        private void PowerOffVm(ManagedObjectReference vmMO)
        {
            try
            {
                lock (vsphereSync)
                {
                    TaskHelper.WaitForTask(vsphereSession, vsphereSession.VimService.PowerOffVM_Task(vmMO), logger);
                }
            }
            catch (Exception e)
            {
                L("PowerOffVm", e, "Vsphere exception");
                throw new Exception("ALTERR_INSTANTBOOT_VMW_005");
            }
        }

        /// <summary>
        /// Waits for the destroy task under the lock. Dispose calls it after the power-off attempt,
        /// whether or not that attempt succeeded.
        /// </summary>
        private void DeleteVM(ManagedObjectReference vmMO)
        {
            try
            {
                lock (vsphereSync)
                {
                    TaskHelper.WaitForTask(vsphereSession, vsphereSession.VimService.Destroy_Task(vmMO), logger);
                }
            }
            catch (Exception e)
            {
                L("DeleteVM", e, "Vsphere exception");
                throw new Exception("ALTERR_INSTANTBOOT_VMW_006");
            }
        }

        /// <summary>
        /// Returns without any vSphere call when the target array is null or empty, so cleanup can
        /// run when no static target for this IQN was ever found.
        /// </summary>
        private void RemoveTarget(ManagedObjectReference storageSystemMO,
            string device,
            HostInternetScsiHbaStaticTarget[] targets)
        {
            try
            {
                lock (vsphereSync)
                {
                    if (targets == null || targets.Length == 0) return;

                    vsphereSession.VimService.RemoveInternetScsiStaticTargets(
                        new RemoveInternetScsiStaticTargetsRequest(storageSystemMO, device, targets));
                }
            }
            catch (Exception e)
            {
                L("RemoveTarget", e, "Vsphere exception");
                throw new Exception("ALTERR_INSTANTBOOT_VMW_007");
            }
        }

        /// <summary>
        /// Removes only the static targets whose iSCSI name equals this instance's iqn, leaving
        /// other targets on the adapter alone. It then rescans so the host drops the LUNs. It uses
        /// staticTargets from the last GetTopologyTarget pass; s is the name used in the log lines.
        /// </summary>
        private void RemoveTargetAndRescanHBA(string s)
        {
            L(s, "removing iscsi target");
            RemoveTarget(storageMO,
                iscsiAdapter.device,
                staticTargets.Where(x => string.Equals(x.iScsiName, iqn))
                             .ToArray());

            L(s, "rescanning hba");
            RescanHBA(storageMO,
                iscsiAdapter.device);
        }

        /// <summary>
        /// Lists every HostSystem through a temporary container view rooted at the root folder and
        /// reads each host's name. Against vCenter it returns the host whose name equals the
        /// argument. Against a standalone host the argument is not compared and the first host with
        /// a name property is returned. Returns null when the retrieval returns nothing.
        /// </summary>
        private ManagedObjectReference GetHost(string name)
        {
            try
            {
                RetrieveResult props;
                lock (vsphereSync)
                {
                    var view = vsphereSession.VimService.CreateContainerView(
                        new CreateContainerViewRequest(
                            vsphereSession.ServiceContent.viewManager,
                            vsphereSession.ServiceContent.rootFolder,
                            new[] { "HostSystem" },
                            true
                        )).returnval;
                    // The view is destroyed in the finally block, so it does not outlive this call
                    // even when the retrieval throws.
                    try
                    {
                        props = vsphereSession.VimService.RetrievePropertiesEx(
                            new RetrievePropertiesExRequest(
                                vsphereSession.ServiceContent.propertyCollector,
                                new[]
                                {
                                    new PropertyFilterSpec
                                    {
                                        objectSet = new[]
                                        {
                                            new ObjectSpec
                                            {
                                                // skip = true leaves the view object itself out of
                                                // the results; the traversal through its view
                                                // property yields the contained hosts.
                                                obj = view,
                                                skip = true,
                                                selectSet = new SelectionSpec[]
                                                {
                                                    new TraversalSpec
                                                    {
                                                        name = "traverseEntities",
                                                        path = "view",
                                                        skip = false,
                                                        type = "ContainerView"
                                                    }
                                                }
                                            }
                                        },
                                        propSet = new[]
                                        {
                                            new PropertySpec
                                            {
                                                type = "HostSystem",
                                                pathSet = new string[]
                                                {
                                                    "name"
                                                }
                                            }
                                        }
                                    }
                                },
                                new RetrieveOptions()
                            )).returnval;
                    }
                    finally
                    {
                        vsphereSession.VimService.DestroyView(view);
                    }

                    if (props == null)
                    {
                        return null;
                    }
                }

                // The API type decides whether names must match, because a standalone host session
                // sees only its own host.
                if (vsphereSession.ServiceContent.about.apiType == "VirtualCenter")
                {
                    return props.objects
                                .Where(obj =>
                                           obj.propSet.Any(prop => prop.name == "name" && (string)prop.val == name)
                                )
                                .Select(obj => obj.obj)
                                .FirstOrDefault();
                }

                return props.objects
                            .Where(obj =>
                                       obj.propSet.Any(prop => prop.name == "name")
                            )
                            .Select(obj => obj.obj)
                            .FirstOrDefault();
            }
            catch (Exception e)
            {
                L("GetHost", e, "vsphere exception");
                throw new Exception("ALTERR_INSTANTBOOT_VMW_008");
            }
        }

        /// <summary>
        /// Reads configManager.storageSystem of the host and returns the first managed object
        /// reference in the result, or null when there is none. The target add, target removal and
        /// rescan calls are all made against this object.
        /// </summary>
        private ManagedObjectReference GetStorageSystem(ManagedObjectReference hostMO)
        {
            try
            {
                lock (vsphereSync)
                {
                    ManagedObjectReference _service_propCol = vsphereSession.ServiceContent.propertyCollector;

                    var props = new PropertySpec[1] { new PropertySpec() { type = "HostSystem", pathSet = new string[] { "configManager.storageSystem" } } };
                    var specs = new PropertyFilterSpec[1] { new PropertyFilterSpec() { objectSet = props.Select(x => new ObjectSpec() { obj = hostMO }).ToArray(), propSet = props } };
                    var request = new RetrievePropertiesExRequest(_service_propCol, specs, new RetrieveOptions());
                    var retrieveResult = vsphereSession.VimService.RetrievePropertiesEx(request).returnval;
                    if (retrieveResult == null)
                    {
                        throw new Exception("Could not load config");
                    }
                    return retrieveResult.objects.Where(oc => oc.propSet != null).SelectMany(oc => oc.propSet, (oc, dp) => new { oc, dp }).Where(a => a.dp.val is ManagedObjectReference).Select(a => a.dp).Select(dp => (ManagedObjectReference)dp.val).FirstOrDefault();
                }
            }
            catch (Exception e)
            {
                L("GetStorageSystem", e, "vsphere exception");
                throw new Exception("ALTERR_INSTANTBOOT_VMW_009");
            }
        }

        /// <summary>
        /// Reads config.storageDevice, which holds the host bus adapters, SCSI LUNs and SCSI
        /// topology. Start reads it once before the iSCSI work and again, through
        /// GetTopologyTarget, after each rescan, because the first snapshot lacks the newly
        /// discovered LUNs.
        /// </summary>
        private HostStorageDeviceInfo GetStorageDeviceInfo(ManagedObjectReference hostMO)
        {
            try
            {
                lock (vsphereSync)
                {
                    ManagedObjectReference _service_propCol = vsphereSession.ServiceContent.propertyCollector;

                    var props = new PropertySpec[1] { new PropertySpec() { type = "HostSystem", pathSet = new string[] { "config.storageDevice" } } };
                    var specs = new PropertyFilterSpec[1] { new PropertyFilterSpec() { objectSet = props.Select(x => new ObjectSpec() { obj = hostMO }).ToArray(), propSet = props } };
                    var request = new RetrievePropertiesExRequest(_service_propCol, specs, new RetrieveOptions());
                    var retrieveResult = vsphereSession.VimService.RetrievePropertiesEx(request).returnval;
                    if (retrieveResult == null)
                    {
                        throw new Exception("Could not load config");
                    }
                    return retrieveResult.objects.Where(oc => oc.propSet != null).SelectMany(oc => oc.propSet, (oc, dp) => new { oc, dp }).Where(a => a.dp.val is HostStorageDeviceInfo).Select(a => a.dp).Select(dp => (HostStorageDeviceInfo)dp.val).FirstOrDefault();
                }
            }
            catch (Exception e)
            {
                L("GetStorageDeviceInfo", e, "vsphere exception");
                throw new Exception("ALTERR_INSTANTBOOT_VMW_010");
            }
        }

        /// <summary>
        /// Reads the whole configManager of the host. GetTopologyTarget needs its iscsiManager to
        /// ask which VMkernel NICs are bound to the adapter.
        /// </summary>
        private HostConfigManager GetHostConfigManager(ManagedObjectReference hostMO)
        {
            try
            {
                lock (vsphereSync)
                {
                    ManagedObjectReference _service_propCol = vsphereSession.ServiceContent.propertyCollector;

                    var props = new PropertySpec[1] { new PropertySpec() { type = "HostSystem", pathSet = new string[] { "configManager" } } };
                    var specs = new PropertyFilterSpec[1] { new PropertyFilterSpec() { objectSet = props.Select(x => new ObjectSpec() { obj = hostMO }).ToArray(), propSet = props } };
                    var request = new RetrievePropertiesExRequest(_service_propCol, specs, new RetrieveOptions());
                    var retrieveResult = vsphereSession.VimService.RetrievePropertiesEx(request).returnval;
                    if (retrieveResult == null)
                    {
                        throw new Exception("Could not load config");
                    }
                    return retrieveResult.objects.Where(oc => oc.propSet != null).SelectMany(oc => oc.propSet, (oc, dp) => new { oc, dp }).Where(a => a.dp.val is HostConfigManager).Select(a => a.dp).Select(dp => (HostConfigManager)dp.val).FirstOrDefault();
                }
            }
            catch (Exception e)
            {
                L("GetHostConfigManager", e, "vsphere exception");
                throw new Exception("ALTERR_INSTANTBOOT_VMW_049");
            }
        }

        /// <summary>
        /// Lists the VMkernel NICs bound to the named iSCSI adapter. GetIscsiBoundNetworkIp uses
        /// their addresses and masks to choose which local address the host should connect to.
        /// </summary>
        private IscsiPortInfo[] QueryBoundVnics(HostConfigManager hostConfigManager, string iscsiHbaName)
        {
            try
            {
                lock (vsphereSync)
                {
                    return vsphereSession.VimService.QueryBoundVnics(new QueryBoundVnicsRequest(hostConfigManager.iscsiManager, iscsiHbaName)).returnval.ToArray();
                }
            }
            catch (Exception e)
            {
                L("QueryBoundVnics", e, "vsphere exception");
                throw new Exception("ALTERR_INSTANTBOOT_VMW_050");
            }
        }

        /// <summary>
        /// Adds one static target on the adapter that points at this machine's iSCSI server at ip
        /// and port, with CHAP disabled.
        /// </summary>
        private void AddTarget(ManagedObjectReference storageSystemMO,
            string device,
            string ip,
            string targetName,
            int port)
        {
            try
            {
                lock (vsphereSync)
                {
                    // The *Specified flags are set to true so the SOAP serializer sends the false
                    // chapInherited and mutualChapInherited values instead of leaving them out;
                    // portSpecified does the same for port.
                    var scsiTarget = new HostInternetScsiHbaStaticTarget
                    {
                        address = ip,
                        iScsiName = targetName,
                        authenticationProperties = new HostInternetScsiHbaAuthenticationProperties
                        {
                            chapAuthEnabled = false,
                            chapInherited = false,
                            mutualChapInherited = false,
                            mutualChapInheritedSpecified = true,
                            chapInheritedSpecified = true
                        },
                        port = port,
                        portSpecified = true
                    };

                    var targets = new[]
                    {
                        scsiTarget
                    };

                    vsphereSession.VimService.AddInternetScsiStaticTargets(
                        new AddInternetScsiStaticTargetsRequest(
                            storageSystemMO,
                            device,
                            targets
                        ));
                }
            }
            catch (Exception e)
            {
                L("AddTarget", e, "vsphere exception");
                throw new Exception("ALTERR_INSTANTBOOT_VMW_011");
            }
        }

        /// <summary>
        /// Makes the host re-read the adapter's targets, so added or removed static targets show up
        /// in the next storage device info.
        /// </summary>
        private void RescanHBA(ManagedObjectReference storageSystemMO, string device)
        {
            try
            {
                lock (vsphereSync)
                {
                    vsphereSession.VimService.RescanHba(storageSystemMO, device);
                }
            }
            catch (Exception e)
            {
                L("RescanHBA", e, "vsphere exception");
                throw new Exception("ALTERR_INSTANTBOOT_VMW_012");
            }
        }

        /// <summary>
        /// First local IPv4 address. It is used when the adapter has no port binding or when no
        /// bound subnet matches.
        /// </summary>
        private IPAddress LocalIPAddress()
        {
            return LocalIPAddresses().FirstOrDefault();
        }

        /// <summary>
        /// Returns the IPv4 addresses of this machine's DNS host entry, or null when no network is
        /// available; IPv6 addresses are dropped. The list order decides which address
        /// GetTopologyTarget tries after a failed one.
        /// </summary>
        private List<IPAddress> LocalIPAddresses(bool enableLogging = false)
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return null;
            }

            List<IPAddress> localIPs = Dns.GetHostEntry(Dns.GetHostName()).AddressList.Where(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToList();

            if (enableLogging)
            {
                string loggingMethodname = MethodInfo.GetCurrentMethod().Name;
                L(loggingMethodname, "IP list of local machine:");

                foreach (IPAddress address in localIPs)
                {
                    L(loggingMethodname, " " + address.ToString());
                }
            }

            return localIPs;
        }

        /// <summary>
        /// Writes one log line per non-null topology target with its key, LUN entries, transport
        /// type and iSCSI name. A failed target lookup can then be compared with what the host
        /// actually reported.
        /// </summary>
        private void TraceTopology(string s, HostScsiTopologyInterface topology)
        {
            for (int ti = 0; ti < topology.target.Length; ti++)
            {
                if (topology.target[ti] != null)
                {
                    var sb = new System.Text.StringBuilder($"target[{ti}]: key:{topology.target[ti].key} ");

                    if (topology.target[ti].lun != null)
                    {
                        sb.Append("lun: ");
                        foreach (var lun in topology.target[ti].lun)
                        {
                            sb.Append($"{lun},");
                        }
                    }

                    if (topology.target[ti].transport != null)
                    {
                        sb.Append($" transport: {topology.target[ti].transport.GetType()} ");
                        if (((HostInternetScsiTargetTransport)topology.target[ti].transport).iScsiName != null)
                        {
                            sb.Append($"iScsiName: {((HostInternetScsiTargetTransport)topology.target[ti].transport).iScsiName} ");
                        }
                    }

                    L(s, sb.ToString());
                }
            }
        }

        /// <summary>
        /// Builds and powers on the instant-boot VM. The order matters. The iSCSI server must be
        /// serving the disks before the host rescans for them, and the LUN details must come from
        /// the device info read after that rescan. Any exception leaves initialized false, so the
        /// finally block runs Dispose to undo partial work while the exception still reaches the
        /// caller.
        /// </summary>
        public void Start()
        {
            bool initialized = false;
            try
            {
                L(MethodInfo.GetCurrentMethod().Name, "Creating vSphere session");
                // The cast requires the host credentials to be a user account; any other
                // credential type throws here before a session exists.
                var cred = (UserAccountCredential)parameters.RestoreToHost.Credentials;
                vsphereSession = new SessionManager(
                    parameters.RestoreToHost.HostAddress,
                    parameters.RestoreToHost.SsoAddress,
                    cred.Username,
                    cred.Password,
                    parameters.RestoreToHost.HostPorts.ToList(),
                    parameters.RestoreToHost.SsoCertificatePath,
                    parameters.RestoreToHost.SsoCertificatePrivateKeyPassword,
                    parameters.RestoreToHost.SsoUseDefaultCertificate,
                    logger
                    );

                L(MethodInfo.GetCurrentMethod().Name, "Starting vSphere keepalive timer");
                // The timer starts before the host checks, so a failing check leaves a running
                // timer behind. The finally block's Dispose stops it.
                vsphereKeepaliveTimer = new Timer(kaCallback, this, 60000, 60000);

                // This check comes after the session is created; failing it still goes through the
                // finally block's cleanup.
                if (parameters.RestoreToHost.HostType != HostType.VMwareHost)
                {
                    L(MethodInfo.GetCurrentMethod().Name, "supplied host is not a vmware host");
                    throw new Exception("ALTERR_INSTANTBOOT_VMW_013");
                }

                // The session's VddkHost must equal the requested address. Otherwise the host is
                // not the one this session reaches, and the boot stops.
                if (parameters.RestoreToHost.HostAddress != vsphereSession.VddkHost)
                {
                    L(MethodInfo.GetCurrentMethod().Name, "specified host is not available in the connected session");
                    throw new Exception("ALTERR_INSTANTBOOT_VMW_014");
                }

                // get host
                L(
                    MethodInfo.GetCurrentMethod().Name,
                    "Retrieving host"
                );
                var hostMO =
                    GetHost(parameters.RestoreToHost.HostName);
                if (hostMO == null)
                {
                    L(MethodInfo.GetCurrentMethod().Name, "could not find matching host");
                    // The host name is appended after a separator, so the error code carries the
                    // name that was not found.
                    throw new Exception("ALTERR_INSTANTBOOT_VMW_015" + "|^|" +
                                        parameters.RestoreToHost.HostName);
                }

                // get StorageManagerMO
                L(MethodInfo.GetCurrentMethod().Name, "Getting storage system");
                storageMO = GetStorageSystem(hostMO);
                if (storageMO == null)
                {
                    L(MethodInfo.GetCurrentMethod().Name, "could not retrieve the host's storage system");
                    throw new Exception("ALTERR_INSTANTBOOT_VMW_016");
                }

                //Get Host Storage Info
                L(
                    MethodInfo.GetCurrentMethod().Name,
                    "Getting storage device info");
                // This first device snapshot is only used to find the adapter; it is replaced
                // after the rescan.
                var devices = GetStorageDeviceInfo(hostMO);
                if (devices == null)
                {
                    L(MethodInfo.GetCurrentMethod().Name, "unable to retrieve storage device info for host storage system");
                    throw new Exception("ALTERR_INSTANTBOOT_VMW_017");
                }

                // get iscsi adapter
                L(
                    MethodInfo.GetCurrentMethod().Name,
                    "Getting iscsi adapter");
                // Only the first iSCSI adapter on the host is used; a host without one fails with
                // VMW_018.
                iscsiAdapter = devices
                    .hostBusAdapter
                    .OfType<HostInternetScsiHba>()
                    .FirstOrDefault();
                if (iscsiAdapter == null)
                {
                    L(MethodInfo.GetCurrentMethod().Name, "Did not find an iscsi adapter");
                    throw new Exception("ALTERR_INSTANTBOOT_VMW_018");
                }

                {
                    L(
                        MethodInfo.GetCurrentMethod().Name,
                        "Backup folder: {0}",
                        (parameters.RestoreFromLocation).ToString());
                    // Logs the version's timestamp extension without its first character.
                    L(
                        MethodInfo.GetCurrentMethod().Name,
                        "Version: {0}",
                        factory.PathTimestampProvider.GetDateTimeExtension(parameters.VersionTime)
                               .Substring(1));
                }

                // backupfiles is filled by the constructor; without it no disk could be matched to
                // a backup file.
                if (backupfiles == null)
                {
                    L(MethodInfo.GetCurrentMethod().Name, "backup file list is null");
                    throw new Exception("ALTERR_INSTANTBOOT_VMW_019");
                }

                // With DisableNicCard, every NIC in the saved config is set not to connect at
                // power-on. A NIC without a connectable object stops the boot instead of booting
                // with that NIC connected.
                if (parameters.DisableNicCard)
                {
                    L(MethodInfo.GetCurrentMethod().Name, "Disabling all NICs");
                    var nics = vmConfig.hardware.device.OfType<VirtualEthernetCard>().ToList();
                    L(MethodInfo.GetCurrentMethod().Name, "Found {0} NICs in vm config", nics.Count);
                    foreach (var nic in nics)
                    {
                        L(MethodInfo.GetCurrentMethod().Name, "removing NIC");
                        if (nic.connectable == null)
                        {
                            L(MethodInfo.GetCurrentMethod().Name, "cannot disable nic as the connectable property isn't present");
                            throw new Exception("ALTERR_INSTANTBOOT_VMW_020");
                        }
                        nic.connectable.startConnected = false;
                    }
                }
                else
                {
                    L(MethodInfo.GetCurrentMethod().Name, "Will not disable NIC");
                }

                {
                    L(
                        MethodInfo.GetCurrentMethod().Name,
                        "datastore name: {0}",
                        parameters.DataStoreName);

                    // The saved identity fields are cleared on the in-memory config before it is
                    // turned into the creation spec.
                    vmConfig.uuid = null;
                    vmConfig.instanceUuid = null;
                    vmConfig.locationId = null;

                    string vmName = parameters.NewRestoreVmName;
                    // Worked example: the suffix is 15 characters, so names longer than 65 are cut
                    // to 65. A 70-character name becomes its first 65 characters plus the suffix,
                    // exactly 80.
                    if (parameters.NewRestoreVmName.Length > (80 - " [Instant Boot]".Length))
                    {
                        // You could get a crash when supplying the web service with a name longer than 80 characters. 
                        // In esx, the maximum vm name we support is 80 characters.
                        vmName = vmName.Substring(0, 80 - " [Instant Boot]".Length);
                        L(MethodInfo.GetCurrentMethod().Name, "The maximum VM name supported by esx is 80 characters. VM name truncated from " + parameters.NewRestoreVmName + " to " + vmName);
                    }
                    vmConfig.name = vmName + " [Instant Boot]";

                    L(
                        MethodInfo.GetCurrentMethod().Name,
                        "instant boot vm name: {0}",
                        vmConfig.name);

                    // Log, snapshot and suspend directories are cleared. An existing VM path
                    // becomes just the target datastore in brackets, with no folder or file name.
                    if (vmConfig.files != null)
                    {
                        L(MethodInfo.GetCurrentMethod().Name, "updating vm file paths");
                        vmConfig.files.logDirectory = null;
                        vmConfig.files.snapshotDirectory = null;
                        vmConfig.files.suspendDirectory = null;

                        if (vmConfig.files.vmPathName != null)
                        {
                            vmConfig.files.vmPathName =
                                "[" + parameters.DataStoreName + "]";
                        }
                    }
                    else
                    {
                        L(MethodInfo.GetCurrentMethod().Name, "Not updating vm file paths");
                    }
                }

                L(MethodInfo.GetCurrentMethod().Name, "opening virtual disks from backup");
                // Each disk with a flat or SE sparse backing has its backing pointed at the target
                // datastore and its content ID cleared. Any other backing type stops the boot with
                // VMW_025 before any stream is opened for it.
                foreach (var disk in vmConfig.hardware.device.OfType<VirtualDisk>().Select(disk => disk))
                {
                    string uuid;

                    if (disk.backing is VirtualDiskFlatVer2BackingInfo)
                    {
                        var bak = (VirtualDiskFlatVer2BackingInfo)disk.backing;
                        uuid = bak.uuid;

                        L(MethodInfo.GetCurrentMethod().Name, "updating backing filename");
                        bak.fileName = "[" + parameters.DataStoreName + "]";
                        bak.contentId = null;
                    }
                    else if (disk.backing is VirtualDiskSeSparseBackingInfo)
                    {
                        var bak = (VirtualDiskSeSparseBackingInfo)disk.backing;
                        uuid = bak.uuid;

                        L(MethodInfo.GetCurrentMethod().Name, "updating backing filename");
                        bak.fileName = "[" + parameters.DataStoreName + "]";
                        bak.contentId = null;
                    }
                    else
                    {
                        L(MethodInfo.GetCurrentMethod().Name, "Disk backing info is of an incompatible type: " + disk.backing?.GetType());
                        throw new Exception("ALTERR_INSTANTBOOT_VMW_025");
                    }

                    L(
                        MethodInfo.GetCurrentMethod().Name,
                        string.Format("Opening disk UUID={0} Backing={1}", uuid, disk.backing.GetType()));

                    // Matching is by suffix and ignores case. A disk with UUID u matches the first
                    // backup path that ends in u.vmdk.
                    var cmpvalue = uuid + ".vmdk";
                    L(MethodInfo.GetCurrentMethod().Name, "finding backupfile " + cmpvalue);
                    var bkpFile = backupfiles.FirstOrDefault(x => x.Item1.EndsWith(cmpvalue, StringComparison.OrdinalIgnoreCase));

                    // A disk with no backup file stays in the config with only its file name
                    // rewritten; it gets no connection and no LUN.
                    if (bkpFile == null)
                    {
                        L(MethodInfo.GetCurrentMethod().Name, "backup file not found - assuming it is excluded");
                        continue;
                    }

                    {
                        L(
                            MethodInfo.GetCurrentMethod().Name,
                            "Opening disk");

                        // diskKey is the device key that callers later pass to
                        // AttachRestoredStream and StartMerge.
                        var conn = new Connection()
                        {
                            diskKey = disk.key,
                            diskUUID = uuid,
                            VirtualDisk = disk
                        };

                        // The connection is added before its streams are opened, so a failure
                        // below still leaves it in the list for Dispose to close.
                        connections.Add(conn);
                        L(
                            MethodInfo.GetCurrentMethod().Name,
                            "added connection with key {0}",
                            conn.diskKey);

                        L(
                            MethodInfo.GetCurrentMethod().Name,
                            "opening virtual disk from backup");

                        // Reads the disk from the repository through the extracted mapping
                        // database, decrypting with encryptionKey when one is set. It is the base
                        // layer beneath the differencing stream.
                        conn.onePassStream = new OnePassStreamV7(factory, factory.DefaultLogger, conn.diskUUID,
                            repoProvider, customerID, clusterID, vmID, version, bkpFile.Item1, encryptionKey, false, tempMappingPath);

                        L(
                            MethodInfo.GetCurrentMethod().Name,
                            "creating diff file");
                        // Each disk gets its own .diff file in the temp folder, named after its
                        // UUID.
                        string diffPath =
                            Paths.CombineMultiple(tempFolder.FolderPath, uuid + ".diff");
                        L(
                            MethodInfo.GetCurrentMethod().Name,
                            "diff file path: {0}",
                            diffPath);

                        try
                        {
                            // The differencing stream sits over the one-pass stream and keeps its
                            // data in the .diff file. Only failures while creating it are mapped
                            // to VMW_022.
                            conn.differencingStream =
                                new DifferencingStream(conn.onePassStream, diffPath, false);
                        }
                        catch (Exception e)
                        {
                            L(
                                MethodInfo.GetCurrentMethod().Name,
                                e,
                                "Error while opening virtual disk from backup");
                            throw new Exception("ALTERR_INSTANTBOOT_VMW_022");
                        }

                        L(
                            MethodInfo.GetCurrentMethod().Name,
                            "creating one pass image");
                        // The image over the differencing stream is the Disk object that the iSCSI
                        // target exposes.
                        conn.onePassImage = new OnePassImage(conn.diskUUID, conn.differencingStream, logger);
                        L(
                            MethodInfo.GetCurrentMethod().Name,
                            "virtual disk opened from backup");
                    }
                }

                L(MethodInfo.GetCurrentMethod().Name, "Removing invalid connections from list");

                //Get rid of any null references that may have occured.
                for (int i = connections.Count - 1; i >= 0; --i)
                {
                    // Walking backwards lets RemoveAt drop entries without shifting the indices
                    // still to be visited.
                    if (connections[i].diskUUID == null || connections[i].onePassImage == null)
                    {
                        L(MethodInfo.GetCurrentMethod().Name, "found invalid connection");
                        connections[i].Dispose();  //Has to be disposed.
                        connections.RemoveAt(i);
                    }
                }

                // The disk list keeps the order of connections; the backing loop below treats a
                // connection's position as its LUN number.
                var restoreDisks = connections.Select(conn => conn.onePassImage).Cast<Disk>().ToList();

                // Example: with a configured IQN of X, the target name is X followed by a colon
                // and a new GUID, so each boot gets a distinct name.
                iqn = parameters.ISCSIiqn + ":" + Guid.NewGuid().ToString();

                L(MethodInfo.GetCurrentMethod().Name, "iscsi IQN: {0}", iqn);

                L(
                    MethodInfo.GetCurrentMethod().Name,
                    "starting iscsi service");
                // One target named by iqn serves all restore disks on the configured iSCSI port.
                iscsiServer = new ISCSI.ISCSIServer(
                    new List<ISCSI.ISCSITarget>
                    {
                        new ISCSI.ISCSITarget(iqn, restoreDisks, new IPAddress[] { })
                    },
                    parameters.ISCSIPort, string.Empty);
                try
                {
                    iscsiServer.Start();
                }
                catch (Exception e)
                {
                    L(
                        MethodInfo.GetCurrentMethod().Name,
                        e,
                        "error while starting iscsi server");
                    // Unlike the vSphere helpers, this keeps the original exception as the inner
                    // exception.
                    throw new Exception("ALTERR_INSTANTBOOT_VMW_026", e);
                }

                // GetTopologyTarget registers the target on the host, rescans, and returns the
                // topology target for iqn. It also replaces devices with the post-rescan device
                // info, which the LUN lookups below need.
                HostScsiTopologyTarget t = GetTopologyTarget(hostMO, MethodInfo.GetCurrentMethod().Name, out devices);

                // update the vm config to point to the new iscsi disks
                var lunList = new List<string>();
                {
                    L(
                        MethodInfo.GetCurrentMethod().Name,
                        "updating vm config to use iscsi disks");
                    // lun counts connections from 0. Connection i is matched to the topology LUN
                    // numbered i, and the host's ScsiLun is then found through that entry's
                    // scsiLun key.
                    int lun = 0;
                    while (lun < connections.Count)
                    {
                        var conn = connections[lun];
                        L(
                            MethodInfo.GetCurrentMethod().Name,
                            $"Processing disk (lun={lun} uuid={conn.diskUUID} backing={conn.VirtualDisk.backing.GetType()})");

                        var disk = conn.VirtualDisk;
                        var backingInfo = disk.backing;

                        if (backingInfo is VirtualDiskFlatVer2BackingInfo)
                        {
                            var bak = (VirtualDiskFlatVer2BackingInfo)backingInfo;
                            L(
                                MethodInfo.GetCurrentMethod().Name,
                                "Configuring disk connection with uuid: {0}",
                                bak.uuid);

                            // The disk becomes a virtual-mode raw device mapping. Datastore, mode,
                            // file name and content ID are copied from the old backing; the
                            // content ID was cleared earlier, so the copy is null. The UUID comes
                            // from the connection, and lunUuid and deviceName come from the host
                            // LUN.
                            var newBacking = new VirtualDiskRawDiskMappingVer1BackingInfo();
                            disk.backing = newBacking;
                            newBacking.compatibilityMode = "virtualMode";
                            newBacking.contentId = bak.contentId;
                            newBacking.datastore = bak.datastore;
                            newBacking.diskMode = bak.diskMode;
                            newBacking.fileName = bak.fileName;
                            newBacking.uuid = conn.diskUUID;

                            L(
                                MethodInfo.GetCurrentMethod().Name,
                                "finding vsphere iscsi LUN to attach");
                            var foundLun = t.lun.FirstOrDefault(x => x.lun == lun);
                            if (foundLun == null)
                            {
                                L(
                                    MethodInfo.GetCurrentMethod().Name,
                                    "could not find iscsi lun that matches virtual disk");
                                throw new Exception("ALTERR_INSTANTBOOT_VMW_035");
                            }

                            L(
                                MethodInfo.GetCurrentMethod().Name,
                                "retrieving iscsi lun information from vsphere");

                            var scsi = devices.scsiLun.FirstOrDefault(x => x.key == foundLun.scsiLun);

                            if (scsi == null)
                            {
                                L(
                                    MethodInfo.GetCurrentMethod().Name,
                                    "could not attach iscsi lun to virtual disk in vm config");
                                throw new Exception("ALTERR_INSTANTBOOT_VMW_036");
                            }

                            newBacking.lunUuid = scsi.uuid;
                            newBacking.deviceName = scsi.deviceName;

                            // lunList collects the UUIDs of the converted disks for
                            // BuildConfigSpec.
                            lunList.Add(newBacking.uuid);
                            L(
                                MethodInfo.GetCurrentMethod().Name,
                                "disk successfully attached to config");

                        }
                        else if (backingInfo is VirtualDiskSeSparseBackingInfo)
                        {
                            // Same conversion as the flat branch, with its own error codes for a
                            // missing LUN.
                            var bak = (VirtualDiskSeSparseBackingInfo)backingInfo;

                            L(
                                MethodInfo.GetCurrentMethod().Name,
                                "Configuring disk connection with uuid: {0}",
                                bak.uuid);

                            var newBacking = new VirtualDiskRawDiskMappingVer1BackingInfo();
                            disk.backing = newBacking;
                            newBacking.compatibilityMode = "virtualMode";
                            newBacking.contentId = bak.contentId;
                            newBacking.datastore = bak.datastore;
                            newBacking.diskMode = bak.diskMode;
                            newBacking.fileName = bak.fileName;
                            newBacking.uuid = conn.diskUUID;

                            L(
                                MethodInfo.GetCurrentMethod().Name,
                                "finding vsphere iscsi LUN to attach");
                            var foundLun = t.lun.FirstOrDefault(x => x.lun == lun);
                            if (foundLun == null)
                            {
                                L(
                                    MethodInfo.GetCurrentMethod().Name,
                                    "could not find iscsi lun that matches virtual disk");
                                throw new Exception("ALTERR_INSTANTBOOT_VMW_038");
                            }

                            L(
                                MethodInfo.GetCurrentMethod().Name,
                                "retrieving iscsi lun information from vsphere");

                            var scsi = devices.scsiLun.FirstOrDefault(x => x.key == foundLun.scsiLun);

                            if (scsi == null)
                            {
                                L(
                                    MethodInfo.GetCurrentMethod().Name,
                                    "could not attach iscsi lun to virtual disk in vm config");
                                throw new Exception("ALTERR_INSTANTBOOT_VMW_039");
                            }

                            newBacking.lunUuid = scsi.uuid;
                            newBacking.deviceName = scsi.deviceName;

                            lunList.Add(newBacking.uuid);
                            L(
                                MethodInfo.GetCurrentMethod().Name,
                                "disk successfully attached to config");

                        }
                        else
                        {
                            L(
                                MethodInfo.GetCurrentMethod().Name,
                                "Disk backing info is of an incompatible type");
                            throw new Exception("ALTERR_INSTANTBOOT_VMW_040");
                        }

                        ++lun;
                    }

                    L(
                        MethodInfo.GetCurrentMethod().Name,
                        "building vm config specification");
                    // Builds the creation spec from the rewritten config, the server's API version
                    // and the list of converted disk UUIDs.
                    VirtualMachineConfigSpec vmSpec =
                        VirtualMachineHelper.BuildConfigSpec(vmConfig, this.vsphereSession.ServiceContent.about.apiVersion, out var pfcapable, lunList, null, this.vsphereSession);

                    L(
                        MethodInfo.GetCurrentMethod().Name,
                        "retrieving vsphere objects necessary for boot vm creation");
                    ManagedObjectReference hostMor = null;
                    ManagedObjectReference vmFolderMor;
                    ManagedObjectReference resourcePoolMor;
                    // On vCenter, the VM goes into the datacenter's VM folder and the named host's
                    // resource pool, on that host. On a standalone host, hostMor stays null and
                    // the default VM folder and first resource pool are used.
                    if (this.vsphereSession.ServiceContent.about.apiType == "VirtualCenter")
                    {
                        L(
                            MethodInfo.GetCurrentMethod().Name,
                            "host is vcenter");
                        hostMor = HostHelper.GetHostManagedObjectReferenceByHostName(this.vsphereSession, this.parameters.RestoreToHost.HostName, logger);
                        var datacenterMor = DatacenterHelper.GetHostDatacenterMorByHostName(this.vsphereSession, this.parameters.RestoreToHost.HostName, logger);
                        vmFolderMor = DataAccessHelper.GetPropertyMor(this.vsphereSession, datacenterMor, "Datacenter", "vmFolder", null);
                        resourcePoolMor = ResourcePoolHelper.GetHostResourcePoolMorByHostMor(this.vsphereSession, hostMor);
                    }
                    else
                    {
                        L(
                            MethodInfo.GetCurrentMethod().Name,
                            "host is esx");
                        vmFolderMor = DatacenterHelper.GetVmFolder(this.vsphereSession, logger);
                        resourcePoolMor = ResourcePoolHelper.GetFirstResourcePool(this.vsphereSession);
                    }

                    // Both references are required by CreateVM_Task; a missing one stops the boot
                    // before any VM exists.
                    if (vmFolderMor == null)
                    {
                        L(
                            MethodInfo.GetCurrentMethod().Name,
                            "vmFolderMor was null");
                        throw new Exception("ALTERR_INSTANTBOOT_VMW_041");
                    }

                    if (resourcePoolMor == null)
                    {
                        L(
                            MethodInfo.GetCurrentMethod().Name,
                            "resourcePoolMor is null");
                        throw new Exception("ALTERR_INSTANTBOOT_VMW_042");
                    }

                    L(
                        MethodInfo.GetCurrentMethod().Name,
                        "creating VM");
                    // CreateVM_Task takes vsphereSync again on the same thread, which the
                    // reentrant lock allows. The lock stays held until the creation task finishes.
                    lock (vsphereSync)
                    {
                        // Once this is set, Dispose powers off and deletes the VM, including when
                        // the power-on below fails.
                        this.RestoreVirtualMachineMor = TaskHelper.WaitForTaskAndGetMor(this.vsphereSession, this.CreateVM_Task(vmFolderMor, vmSpec, resourcePoolMor, hostMor), logger, null);
                    }

                    L(
                        MethodInfo.GetCurrentMethod().Name,
                        "starting vm");
                    // Powers on with the host found by GetHost.
                    PowerOnVm(RestoreVirtualMachineMor, hostMO);
                    L(
                        MethodInfo.GetCurrentMethod().Name,
                        "instant boot initialization complete");
                    initialized = true;
                }
            }
            finally
            {
                // On success the resources stay up until the caller disposes the provider. On
                // failure, Dispose runs here and the original exception continues upward.
                if (!initialized)
                {
                    this.Dispose();
                }
            }
        }

        /// <summary>
        /// Connects the host's iSCSI adapter to this machine's target and returns the topology
        /// target whose iSCSI transport name equals iqn. It tries local IPv4 addresses one at a
        /// time. It starts with the subnet match from the adapter's bound VMkernel NICs when port
        /// binding is supported, or with the first local address otherwise. Example: with local
        /// addresses A then B, if the try on A shows no target, A's static target is removed, A is
        /// dropped from the list and B is tried. The loop ends on success or when no address is
        /// left.
        /// </summary>
        private HostScsiTopologyTarget GetTopologyTarget(ManagedObjectReference hostMO, string s, out HostStorageDeviceInfo devices)
        {
            L(s, "Getting host config manager");
            var hostConfigManager = GetHostConfigManager(hostMO);
            if (hostConfigManager == null)
            {
                L(s, "unable to retrieve host config manager");
                throw new Exception("ALTERR_INSTANTBOOT_VMW_048");
            }

            IPAddress localIp = null;
            List<IPAddress> allLocalIps = LocalIPAddresses(true);
            // Port binding counts only when the adapter reports the flag and its value is not
            // notsupported.
            if (iscsiAdapter.networkBindingSupportSpecified && iscsiAdapter.networkBindingSupport != HostInternetScsiHbaNetworkBindingSupportType.notsupported)
            {
                var iscsiPortInfo = QueryBoundVnics(hostConfigManager, iscsiAdapter.device);
                L(s, "Number of Bounded Vnics found: " + iscsiPortInfo.Length);
                localIp = GetIscsiBoundNetworkIp(iscsiPortInfo);
            }
            else
            {
                localIp = LocalIPAddress();
            }

            // Get an iScsi Target that is listening on the IP of the subnet in which the source host is.
            // If it fails the first time, it will remove that IP from list restart the loop where it will try to rescan the new IP
            bool retry = true;
            HostScsiTopologyInterface topology = null;
            HostScsiTopologyTarget foundTarget = null;

            do
            {
                L(
                    s,
                    string.Format("local ip address: {0}", localIp));
                L(
                    s,
                    "adding iscsi target to host");
                // Adds a static target on the current local IP and the configured port, named by
                // iqn.
                AddTarget(storageMO, iscsiAdapter.device, localIp.ToString(), iqn, parameters.ISCSIPort);

                L(
                    s,
                    "rescanning iscsi targets on host");
                RescanHBA(storageMO, iscsiAdapter.device);

                L(
                    s,
                    "getting storage device info from host");
                // Re-read after every rescan, and handed back to Start through the out parameter.
                devices = GetStorageDeviceInfo(hostMO);
                if (devices == null)
                {
                    L(
                        s,
                        "unable to retrieve storage device info for host storage system");
                    throw new Exception("ALTERR_INSTANTBOOT_VMW_027");
                }

                L(
                    s,
                    "getting iscsi adapter info from host");
                // The adapter is re-read from the fresh device info, so its configured static
                // targets include the one just added.
                iscsiAdapter = devices
                    .hostBusAdapter
                    .OfType<HostInternetScsiHba>()
                    .FirstOrDefault();
                if (iscsiAdapter == null)
                {
                    L(
                        s,
                        "unable to find iscsi initiator on host");
                    throw new Exception("ALTERR_INSTANTBOOT_VMW_028");
                }

                staticTargets =
                    iscsiAdapter.configuredStaticTarget;

                L(
                    s,
                    "getting iscsi static targets");
                // The added static target must be listed; otherwise the add did not take effect
                // and the boot stops with VMW_029 instead of trying another address.
                if (staticTargets.FirstOrDefault(x =>
                        x.iScsiName == iqn
                    ) == null)
                {
                    L(
                        s,
                        "could not find iscsi static target");
                    throw new Exception("ALTERR_INSTANTBOOT_VMW_029");
                }

                L(
                    s,
                    "retrieving scsi topology");
                // The topology entry is matched by adapter key.
                topology = devices.scsiTopology.adapter
                    .FirstOrDefault(x => x.adapter == iscsiAdapter.key);
                if (topology == null)
                {
                    L(
                        s,
                        "Could not discover iscsi topology on host");
                    throw new Exception("ALTERR_INSTANTBOOT_VMW_030");
                }

                L(
                    s,
                    "looking for target in iscsi topology");

                // Only targets with an iSCSI transport whose name equals iqn match; other targets
                // on the same adapter are ignored.
                foundTarget = topology.target?.FirstOrDefault(x =>
                                                                  x.transport != null &&
                                                                  x.transport is HostInternetScsiTargetTransport &&
                                                                  ((HostInternetScsiTargetTransport)x.transport).iScsiName == iqn
                );

                // When the target is not visible from this address, its static target is removed
                // and the HBA rescanned before the next address is tried, so failed attempts leave
                // no targets behind.
                if (topology.target == null || foundTarget == null)
                {
                    RemoveTargetAndRescanHBA(s);

                    L(
                        s,
                        $"Removing IP: {localIp} from list.");
                    // Drops the tried address so it is not picked again; the next attempt uses the
                    // first address left in the list.
                    allLocalIps.RemoveAt(allLocalIps.IndexOf(localIp));
                    localIp = allLocalIps.FirstOrDefault();
                    if (localIp != null)
                    {
                        L(s,
                        $"Trying local IP: {localIp} for iScsi target.");
                    }
                }
                else
                {
                    L(s,
                        "Stop retry.");
                    retry = false;
                }

            } while (retry && localIp != null);

            if (foundTarget != null)
            {
                L(
                    s,
                    $"foundTarget.key:{foundTarget.key} lun:{foundTarget.lun?.Length}");
            }

            // After the loop, the checks run in this order: no targets at all, no matching target,
            // or a matching target without LUNs. Each one logs the topology and fails with its own
            // code.
            if (topology.target == null)
            {
                TraceTopology(s, topology);
                throw new Exception("ALTERR_INSTANTBOOT_VMW_031");
            }

            if (foundTarget == null)
            {
                TraceTopology(s, topology);
                throw new Exception("ALTERR_INSTANTBOOT_VMW_032");
            }

            if (foundTarget.lun == null)
            {
                TraceTopology(s, topology);
                throw new Exception("ALTERR_INSTANTBOOT_VMW_033");
            }

            return foundTarget;
        }

        /// <summary>
        /// Returns the first local IPv4 address that IsInSameSubnet places in a bound VMkernel
        /// NIC's subnet. NICs are checked in the order reported, and each NIC's address and mask
        /// are parsed from their text form.
        /// </summary>
        private IPAddress GetIscsiBoundNetworkIp(IscsiPortInfo[] iScsiPortInfo)
        {
            // Get all valid local IP addresses
            List<IPAddress> localIps = LocalIPAddresses();
            foreach (IscsiPortInfo port in iScsiPortInfo)
            {
                var ip = port.vnic.spec.ip;

                foreach (var address in localIps)
                {
                    var ipAddress = IPAddress.Parse(ip.ipAddress);
                    var subnetMask = IPAddress.Parse(ip.subnetMask);
                    if (address.IsInSameSubnet(ipAddress, subnetMask))
                    {
                        return address;
                    }
                }
            }

            return LocalIPAddress(); // We will not have a match here if the vmkernel IP is different from the IP set up in the connection
        }

        /// <summary>
        /// Clears the restore stream attached to each disk's differencing stream so a new attempt
        /// can attach fresh ones. Throws once a merge has started, matching IsRetryable.
        /// </summary>
        public void CleanupRestoreStreamsForRetry()
        {
            if (mergeStarted)
            {
                throw new Exception();  //Cannot retry the restore after the process has started.
            }

            if (null == connections) throw new NullReferenceException(nameof(connections));

            foreach (var conn in connections)
            {
                conn.differencingStream?.ClearRestoreStream();
            }
        }

        /// <summary>
        /// key is a VirtualDisk device key from the saved config, as stored in Connection.diskKey.
        /// Disks that had no backup file have no connection and fail with VMW_043. It must follow
        /// Start, which fills connections.
        /// </summary>
        public void AttachRestoredStream(int key, Stream stream)
        {
            L(
                MethodBase.GetCurrentMethod().Name,
                "finding connection for disk key: {0}",
                key);
            var conn = connections.FirstOrDefault(x => x.diskKey == key);

            if (conn == null)
            {
                L(
                    MethodBase.GetCurrentMethod().Name,
                    "could not find disk connection with matching ID");
                throw new Exception("ALTERR_INSTANTBOOT_VMW_043");
            }

            conn.differencingStream.SetRestoreStream(stream, leaveOpen: false, providedStreamReady: true);
        }

        /// <summary>
        /// Looks up the disk by device key like AttachRestoredStream. mergeStarted is set before
        /// Merge runs, so even a failing merge makes the provider non-retryable. Returns the
        /// differencing stream itself.
        /// </summary>
        public Stream StartMerge(int key)
        {
            L(
                MethodBase.GetCurrentMethod().Name,
                "finding connection for disk key: {0}",
                key);
            var conn = connections.FirstOrDefault(x => x.diskKey == key);

            if (conn == null)
            {
                L(
                    MethodBase.GetCurrentMethod().Name,
                    "could not find disk connection with matching ID");
                throw new Exception("ALTERR_INSTANTBOOT_VMW_044");
            }

            L(
                MethodBase.GetCurrentMethod().Name,
                "starting merge");
            mergeStarted = true;
            conn.differencingStream.Merge();
            L(
                MethodBase.GetCurrentMethod().Name,
                "merge started");

            return conn.differencingStream;
        }

        /// <summary>
        /// Polls the VM power state back to back until it reads poweredOff. keepAlive is invoked at
        /// most once per 30 seconds, measured from the start of the wait, and its exceptions are
        /// ignored. Any power-state failure ends the wait with VMW_045, with the cause as inner
        /// exception.
        /// </summary>
        public void WaitUntilPoweredOff(Action keepAlive = null)
        {
            try
            {
                var stopWatch = DateTime.UtcNow;
                var keepAliveInterval = TimeSpan.FromSeconds(30);
                while (GetVmPowerState() != VirtualMachinePowerState.poweredOff)
                {
                    var currentTime = DateTime.UtcNow;
                    if (!((currentTime - stopWatch) < keepAliveInterval))
                    {
                        stopWatch = currentTime;

                        try
                        {
                            keepAlive?.Invoke();
                        }
                        catch
                        {
                            // nothing
                        }

                        continue;
                    }
                }
            }
            catch (Exception e)
            {
                L(
                    MethodInfo.GetCurrentMethod().Name,
                    e,
                    "an error occurred while waiting for the vm to be powered off");
                throw new Exception("ALTERR_INSTANTBOOT_VMW_045", e);
            }
        }

        /// <summary>
        /// Does all repository work up front. It opens the realm for the backup location and, under
        /// the tracking file lock, finds the config and mapping records and extracts the merged
        /// mapping database. It then loads the saved VM config and lists the backup file paths. Any
        /// missing record or config ends construction with a coded exception.
        /// </summary>
        public VmwareBootFromBackupProviderV7(IProviderFactory factory, InstantBootParameters parameters, IConfigurationProvider config, string clusterID, ILogProvider logger = null)
        {
            // this.logger is still unset here, so L returns without logging this line.
            L("constructor", "instantiating provider");
            this.factory = factory;
            this.parameters = parameters;
            // The parameter is reassigned too, so the later constructor calls that take logger get
            // the same non-null provider as the field.
            logger = this.logger = (logger ?? new BlankLogProvider()) ?? BlankLogProvider.Instance;

            this.backupLocation = parameters.RestoreFromLocation;
            this.customerID = parameters.CustomerId;
            this.clusterID = clusterID;
            this.vmID = parameters.OldVmSystemGuid;
            this.version = parameters.VersionTime;

            // Without a decryption key, encryptionKey stays null and all repository data is read
            // with a null key.
            if (!string.IsNullOrEmpty(parameters.DecryptionKey))
            {
                this.encryptionKey = EncryptionKey.Create(
                    EncryptionAlgorithm.AES256CBC,
                    parameters.DecryptionKey,
                    Constants.DedupPwdPepper,
                    100000);
            }

            L("constructor", "Creating temporary folder");
            // The temp folder is created before the repository provider, which is given its path.
            tempFolder = factory.GetIDisposableTempFolderProvider(logger, "VMW_BOOT", "");
            L("constructor", "Temporary folder created at {0}", tempFolder.FolderPath);

            L("constructor", "creating repository provider");
            this.repoProvider = new RepositoryProvider(config, tempFolder.FolderPath, logger);
            // Selects the realm folder named by the backup location; the tracking file and all
            // fetches below come from it.
            this.repoProvider.OpenRealmFolder(backupLocation.ToString());

            string cfgId = null;
            Record lifetimeRec = null;

            // inline dedup access
            {
                L("constructor", "opening tracking file");
                // open tracking file
                using (var trackingFileLocker = this.repoProvider.LockAndOpenTrackingFile(FileMode.Open, FileAccess.Read))
                {
                    // Reads all records while the tracking file is locked. The lock lasts until
                    // the using block ends, after the mapping database has been extracted.
                    var records = trackingFileLocker.UpdateAndReadAll();

                    // get config record
                    L("constructor", "finding tracked vm config");
                    // The config record must match customer, cluster, VM and the exact version
                    // timestamp; the first match supplies the config ID.
                    var cfgIdPayload =
                        records
                            .Where(x => x.Category == Categories.Cfg)
                            .Select(x => (CfgIdPayload)x.Payload)
                            .Where(x => x.CustomerId == this.customerID &&
                                        x.ClusterId == this.clusterID &&
                                        x.VmId == this.vmID &&
                                        x.Timestamp == this.version)
                            .FirstOrDefault();

                    if (cfgIdPayload == null)
                    {
                        L("constructor", "could not find tracked vm config");
                        throw new Exception("ALTERR_INSTANTBOOT_VMW_047");
                    }

                    cfgId = cfgIdPayload.CfgId;

                    // get map record + refresh tracking file
                    L("constructor", "finding tracked vm mapping");
                    // Both this lookup and the config lookup must succeed. Each throws its own
                    // code when it does not.
                    var mapRec =
                        this.repoProvider.TrackingFile.FindTrackedMappingDbOrSimilar(
                            this.customerID,
                            this.clusterID,
                            this.vmID,
                            this.version);

                    if (mapRec == null)
                    {
                        L("constructor", "could not find tracked vm mapping");
                        throw new Exception("ALTERR_DEDUP_PARTIALMAPPING_001");
                    }

                    // Chain-type mapping records also need the VM's lifetime record. Its file is
                    // written to the temp folder further down and opened together with the mapping
                    // database.
                    if (mapRec.Category == Categories.MapChainFull ||
                        mapRec.Category == Categories.MapChainDiff)
                    {
                        // get lifetime record

                        lifetimeRec =
                            this.repoProvider.TrackingFile.FindTrackedLifetimeDb(
                                this.customerID,
                                this.clusterID,
                                this.vmID);
                        if (lifetimeRec == null)
                        {
                            L("constructor", "could not find tracked vm lifetime");
                            throw new Exception("ALTERR_DEDUP_PARTIALMAPPING_001");
                        }
                    }

                    // extract the map if it does not exist below
                    {
                        L("constructor", "extracting vm mapping");
                        // The descriptor carries the version, IDs, temp folder and key that the
                        // extraction below uses.
                        var restoreDescriptor = new RestoreDescriptor(
                            this.version,
                            this.customerID,
                            this.clusterID,
                            this.vmID,
                            this.tempFolder.FolderPath,
                            this.encryptionKey,
                            logger);

                        // Runs while the tracking file is still locked and writes the merged
                        // mapping database into the temp folder.
                        var mapDbInfo = RepositoryBackupContextHelper.GetMappingDbOrSimilar(
                            trackingFileLocker,
                            this.tempFolder.FolderPath,
                            restoreDescriptor,
                            this.repoProvider,
                            new Telemetry());

                        this.tempMappingPath = mapDbInfo.ActualMergedMappingDbPath;
                    }
                } // dispose tracking file
            }

            {
                // read vm config into memory
                L("constructor", "reading vm config");
                using (var ms = new MemoryStream())
                {
                    // The config file is fetched into memory rather than to disk.
                    this.repoProvider.FetchVmConfigFile(
                        this.customerID,
                        this.clusterID,
                        this.vmID,
                        cfgId,
                        this.version,
                        ms,
                        this.encryptionKey);
                    // Rewinds after writing, so deserialization reads from the start of the
                    // stream.
                    ms.Position = 0;

                    L("constructor", "deserializing vm config");
                    this.vmConfig =
                                    VirtualMachineHelper.DeserializeVirtualMachineConfig(ms)
                        ;

                    if (this.vmConfig == null)
                    {
                        L("constructor", "could not retrieve config");
                        throw new Exception("ALTERR_INSTANTBOOT_VMW_046");
                    }
                }
            }

            {
                L("constructor", "extracting lifetime");
                // write lifetime to a disk file

                string lifetimePath = null;
                if (lifetimeRec != null)
                {
                    // The lifetime file keeps its repository file name inside the temp folder.
                    lifetimePath =
                        Path.Combine(this.tempFolder.FolderPath,
                                      Path.GetFileName(lifetimeRec.GetFilePath(this.repoProvider.SelectedRealmPathProvider)));
                    using (var fs = new CompatibleFileStream(lifetimePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, logger))
                    {
                        this.repoProvider.FetchFile(lifetimeRec, fs, this.encryptionKey);
                    }
                }

                L("constructor", "Getting backup file list");
                // lifetimePath is null when the mapping record needed no lifetime record.
                using (var mdb = new MappingDatabase(tempMappingPath, lifetimePath, logger))
                {
                    mdb.Open();
                    // Reads all file paths once; Start only searches this array and does not
                    // reopen the database.
                    backupfiles = mdb.GetAllFilePaths().ToArray();
                }
            }
        }

        /// <summary>
        /// Try shutting down the virtual machine with VMware.
        /// From: https://www.vmware.com/support/developer/vc-sdk/visdk41pubs/ApiReference/vim.VirtualMachine.html#shutdownGuest
        /// The shutdown is deemed to be successful if only the virtual machine power status
        /// goes to suspended or poweredOff state during the timeout period which is five
        /// minutes. The request depends on VMware Tools running inside the guest operating
        /// system. The shutdown fails if VMware Tools are not running in the guest operating
        /// system or if the shutdown fails to happen within the timeout period. 
        /// </summary>
        public bool ShutdownVm()
        {
            // The lock is held only for the shutdown request, so other locked vSphere calls and
            // the keepalive can run during the wait.
            try
            {
                lock (vsphereSync)
                {
                    vsphereSession.VimService.ShutdownGuest(RestoreVirtualMachineMor);
                }

                L("ShutdownVirtualMachine", "Waiting for vm shutdown");
                var deadline = DateTime.UtcNow + TimeSpan.FromMinutes(5);
                // Only poweredOff ends this loop with true; every other state keeps polling until
                // the five-minute deadline returns false.
                while (GetVmPowerState() != VirtualMachinePowerState.poweredOff)
                {
                    if (DateTime.UtcNow >= deadline)
                    {
                        L("ShutdownVirtualMachine", "VM shutdown did not complete within the timeout period");
                        return false;
                    }
                }
                L("ShutdownVirtualMachine", "VM Shutdown successful");
                return true;
            }
            catch (System.Web.Services.Protocols.SoapException e)
            {
                // Only SOAP faults are caught. An InvalidPowerStateFault whose existingState is
                // poweredOff counts as success and other faults return false, while non-SOAP
                // exceptions, such as those from GetVmPowerState, reach the caller.
                if (e.Detail.FirstChild.Name == "InvalidPowerStateFault")
                {
                    XmlDocument exceptionDoc = new XmlDocument();
                    exceptionDoc.LoadXml(e.Detail.InnerXml);
                    if (exceptionDoc.GetElementsByTagName("existingState")[0].InnerXml
                        == "poweredOff")
                    {
                        L("ShutdownVirtualMachine", "VM already powered off");
                        return true;
                    }
                }

                // the VM is still powered on, return false 
                L("ShutdownVirtualMachine", "VM shutdown failed", e);
                return false;
            }
        }

        /// <summary>
        /// Undoes Start in dependency order. The VM is powered off and deleted before its LUNs go
        /// away. The static target is removed and the HBA rescanned before the iSCSI server stops.
        /// Streams are closed before the temp folder that holds their files is removed. Each
        /// vSphere step logs and swallows its own failure so the later steps still run.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                L("Dispose", "already disposed");
                return;
            }

            try
            {
                if (RestoreVirtualMachineMor != null)
                {
                    L("Dispose", "powering off vm");
                    PowerOffVm(RestoreVirtualMachineMor);
                }
                else
                {
                    L("Dispose", "not powering off vm");
                }
            }
            catch (Exception e)
            {
                L("Dispose", e, "An error occurred while powering off VM. The vm might already be powered off");
            }

            try
            {
                if (RestoreVirtualMachineMor != null)
                {
                    L("Dispose", "deleting vm");
                    DeleteVM(RestoreVirtualMachineMor);
                }
                else
                {
                    L("Dispose", "not deleting vm");
                }
            }
            catch (Exception e)
            {
                L("Dispose", e, "An error occurred while deleting VM. The vm might already be powered off");
            }

            try
            {
                // Uses storageMO, iscsiAdapter and staticTargets from Start. If Start failed
                // before they were set, the resulting exception is logged here and cleanup goes
                // on.
                RemoveTargetAndRescanHBA("Dispose");
            }
            catch (Exception e)
            {
                L("Dispose", e, "An error occurred while removing iscsi configuration");
            }

            if (iscsiServer != null)
            {
                L("Dispose", "stopping iscsi server");
                try
                {
                    iscsiServer.Stop();
                }
                catch (Exception e)
                {
                    L("Dispose", e, "an error occurred while stopping the iscsi server");
                }
            }
            else
            {
                L("Dispose", "not stopping iscsi server");
            }

            
            L("Dispose", "disposing of disk connections");
            // Disposes every connection still in the list, including those whose streams were only
            // partly opened.
            for (int i = 0; i < connections.Count; ++i)
            {
                L("Dispose", "disposing of disk {0} of {1}", i + 1, connections.Count);
                connections[i].Dispose();
            }

            L("Dispose", "stopping vsphere keepalive timer");
            // Taking vsphereSync first waits for a keepalive call in progress to finish.
            // Change(-1, -1) stops further ticks before the timer is disposed.
            lock (vsphereSync)
            {
                if (vsphereKeepaliveTimer != null)
                {
                    vsphereKeepaliveTimer.Change(-1, -1);
                    vsphereKeepaliveTimer.Dispose();
                }
            }

            L("Dispose", "deleting temp folder");
            // Runs after the connections are disposed, because their streams use files in this
            // folder.
            tempFolder.Dispose();

            if (vsphereSession != null)
            {
                L("Dispose", "stopping vsphere session");
                // The session goes last, after every step that still makes vSphere calls.
                vsphereSession.Dispose();
            }
            else
            {
                L("Dispose", "not stopping vsphere session");
            }

            L("Dispose", "disposed");
            // Set only after every step has run, so a Dispose that throws partway through can be
            // called again.
            disposed = true;
        }

        /// <summary>
        /// True until StartMerge has been called; afterwards the boot cannot be retried.
        /// </summary>
        public bool IsRetryable()
        {
            return !mergeStarted;
        }

        /// <summary>
        /// Timer callback. Under vsphereSync it asks the server for its current time to keep the
        /// session in use, and skips the call when the service is gone. Every error is swallowed,
        /// so no exception escapes onto the timer thread.
        /// </summary>
        private void kaCallback(object x)
        {
            try
            {
                lock (vsphereSync)
                {
                    if (vsphereSession.VimService == null)
                    {
                        return;
                    }

                    try
                    {
                        vsphereSession.VimService.CurrentTime(vsphereSession.ServiceInstanceMor);
                    }
                    catch
                    {
                        //nothing
                    }
                }
            }
            catch
            {
                //nothing
            }
        }
    }
}
