/*
 * Boots a virtual machine on a VMware host straight from a backup by serving its disks over iSCSI
 * from this process. The constructor reads the backed-up VM configuration and the source file list
 * from the store session. Start opens each backed-up disk as a backup stream with a local
 * differencing file, exposes the disks as LUNs of a new iSCSI target, and registers that target on
 * the host's iSCSI adapter. It then rewrites the config so each disk maps raw onto its LUN,
 * creates the VM and powers it on. Afterwards callers attach restored streams per disk key, start
 * merges, shut the guest down and wait for power-off. All vSphere calls share one session guarded
 * by one lock, which a one-minute keepalive timer also takes, and Dispose undoes whatever Start
 * built.
 */
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.Disk;
using Lannoto.Base.Utilities.Network;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Vmware.Helpers;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Data;
using Lannoto.Store.OnePass;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using DiskAccessLibrary;
using ISCSI.Server;
using Ionic.Zlib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml;

namespace Lannoto.Providers.Vmware.InstantBoot
{
    /// <summary>
    /// Each instance carries one instant-boot run: construct it, call Start once, use the stream
    /// and shutdown methods, then Dispose. Dispose also runs from Start when Start fails partway.
    /// </summary>
    public class VmwareBootFromBackupProvider : IVmwareBootFromBackupProvider, IDisposable
    {
        /// <summary>
        /// Serializes every use of the vSphere session between the caller's thread and the
        /// keepalive timer thread. Monitor locks are reentrant, so a method holding it can call
        /// another that takes it again.
        /// </summary>
        readonly object vsphereSync = new object();
        SessionManager vsphereSession;

        private readonly ILogProvider logger;
        private readonly InstantBootParameters parameters;
        /// <summary>
        /// The deserialized backup config. Start changes it in place (NIC state, identity fields,
        /// name, file paths, disk backings) and then turns it into the create spec.
        /// </summary>
        private readonly Vim25Api.VirtualMachineConfigInfo vmConfig;
        /// <summary>
        /// One entry per disk that was found in the backup. An entry's position in the list is the
        /// LUN number its disk gets on the iSCSI target, and Dispose disposes every entry.
        /// </summary>
        readonly List<Connection> connections = new List<Connection>();
        private Timer vsphereKeepaliveTimer;
        readonly IProviderFactory factory;
        readonly IDisposableTemporaryFolderProvider tempFolder;
        /// <summary>
        /// storageMO, iscsiAdapter, iqn and staticTargets are filled in by Start and
        /// GetTopologyTarget and read again by RemoveTargetAndRescanHBA during Dispose.
        /// </summary>
        private Vim25Api.ManagedObjectReference storageMO = null;
        private Vim25Api.ManagedObjectReference RestoreVirtualMachineMor;
        private readonly Lannoto.Store.Contracts.IStoreRestoreSession _storeRestoreSession;
        /// <summary>
        /// Replaced with a fresh copy after every rescan in GetTopologyTarget, so its configured
        /// static targets match what the host currently reports.
        /// </summary>
        private Vim25Api.HostInternetScsiHba iscsiAdapter;
        ISCSIServer iscsiServer;
        private string iqn;
        /// <summary>
        /// Set by StartMerge. Once true, IsRetryable returns false and
        /// CleanupRestoreStreamsForRetry throws.
        /// </summary>
        private bool mergeStarted = false;
        private readonly Lannoto.Store.Contracts.SourceFile[] backupfiles;
        private Vim25Api.HostInternetScsiHbaStaticTarget[] staticTargets;
        private readonly BackupLocation backupLocation;
        private readonly DateTime version;
        private readonly Lannoto.Common.Encryption.EncryptionKey encryptionKey;
        /// <summary>
        /// Set only at the very end of Dispose. A later call then just logs and returns.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Loads everything Start needs from the store before any vSphere work. It takes the first
        /// config id for the entity version, copies that config into memory and deserializes it,
        /// throwing ALTERR_INSTANTBOOT_VMW_046 when the result is null. It also creates the
        /// temporary folder that will hold the per-disk diff files.
        /// </summary>
        public VmwareBootFromBackupProvider( Lannoto.Store.Contracts.IStoreRestoreSession storeRestoreSession, IProviderFactory factory, InstantBootParameters parameters, string clusterID, ILogProvider logger = null )
        {
            L("constructor", "instantiating provider");
            this.factory = factory;
            _storeRestoreSession = storeRestoreSession;
            this.parameters = parameters;
            this.logger = logger;
            backupLocation = parameters.RestoreFromLocation;
            version = parameters.VersionTime;

            // A key is built only when a decryption key string is supplied. Otherwise
            // encryptionKey stays null and is passed as null to the config transfer and to every
            // OnePassStream.
            if ( !string.IsNullOrEmpty( parameters.DecryptionKey ) )
                encryptionKey = Lannoto.Common.Encryption.EncryptionKey.Create( Lannoto.Common.Encryption.EncryptionAlgorithm.Aes256, parameters.DecryptionKey, Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper, 100000 );

            L("constructor", "Creating temporary folder");
            tempFolder = factory.GetIDisposableTempFolderProvider( logger, "VMW_BOOT", "" );
            L("constructor", "Temporary folder created at {0}", tempFolder.FolderPath);

            L("constructor", "Reading vm config");
            using ( var configStream = new MemoryStream() )
            {
                var cfgId = _storeRestoreSession.GetAllCfgIdsForEntityVersion().FirstOrDefault();
                _storeRestoreSession.TransferVmConfigFile( configStream, cfgId, encryptionKey, false );
                // Rewinds after the transfer so that deserialization reads the buffered config
                // from its start.
                configStream.Position = 0;

                L("constructor", "Deserializing vm config");
                vmConfig = VirtualMachineHelper.DeserializeVirtualMachineConfig( configStream, null );
                if ( vmConfig == null )
                {
                    L("constructor", "Could not retrieve config");
                    throw new Exception( "ALTERR_INSTANTBOOT_VMW_046" );
                }
            }

            L("constructor", "Getting backup file list");
            // Sorted ascending by Id. When several files match a disk, Start takes the lowest Id.
            backupfiles = _storeRestoreSession.GetBackupVersionMappingFile().GetSourceFiles().OrderBy( x => x.Id ).ToArray();
        }

        /// <summary>
        /// Overload for messages that carry no exception.
        /// </summary>
        void L( string methodName, string message, params object[] parameters ) => L( methodName, null, message, parameters );
        /// <summary>
        /// Prefixes the message with "VMW_INSTANTBOOT:" and the method name, formats the arguments
        /// with string.Format, and traces it with or without the exception. The message is also
        /// echoed to the console when running interactively. With no logger, nothing is written at
        /// all, not even to the console.
        /// </summary>
        void L( string methodName, Exception ex, string message, params object[] parameters )
        {
            if ( logger == null )
                return;

            var msg = "VMW_INSTANTBOOT: " + methodName + ": " + string.Format(message, parameters);

            if ( ex == null )
                logger.Trace( logger.GetTypeMethodLabel( GetType().ToString(), methodName ), msg );
            else
                logger.Trace( logger.GetTypeMethodLabel( GetType().ToString(), methodName ), msg, ex );

            if ( Environment.UserInteractive )
                Console.WriteLine(msg);
        }

        /// <summary>
        /// Only submits the create request; the caller waits on the returned task. Any vSphere
        /// error is logged and replaced with ALTERR_INSTANTBOOT_VMW_001, so the original exception
        /// reaches only the log. The wrappers below follow the same pattern, each with its own
        /// code.
        /// </summary>
        private Vim25Api.ManagedObjectReference CreateVM_Task( Vim25Api.ManagedObjectReference vmFolderMor,
           Vim25Api.VirtualMachineConfigSpec configSpec, Vim25Api.ManagedObjectReference resourcePoolMor, Vim25Api.ManagedObjectReference childHostMor )
        {
            try
            {
                lock ( vsphereSync )
                    return vsphereSession.VimService.CreateVM_Task( vmFolderMor, configSpec, resourcePoolMor, childHostMor );
            }
            catch ( Exception ex )
            {
                L(nameof(CreateVM_Task), ex, "Vsphere exception");
                throw new Exception( "ALTERR_INSTANTBOOT_VMW_001" );
            }
        }

        /// <summary>
        /// Reads runtime.powerState of the restored VM through the property collector and returns
        /// the first property value of that type. An empty reply or a missing property is thrown
        /// inside the try, so callers always get ALTERR_INSTANTBOOT_VMW_003, never 002 or the inner
        /// message.
        /// </summary>
        private Vim25Api.VirtualMachinePowerState GetVmPowerState()
        {
            try
            {

                // This read is not under the vSphere lock, unlike the other calls here. It is the
                // call WaitUntilPoweredOff makes while ShutdownVm waits for power-off.
                var props = vsphereSession.ServiceContent.propertyCollector;
                var request = new Vim25Api.RetrievePropertiesExRequest( props,
                    new[]
                    {
                        new Vim25Api.PropertyFilterSpec(){ objectSet = new []{ new Vim25Api.ObjectSpec(){ obj = RestoreVirtualMachineMor } }, propSet = new []
                        {
                            new Vim25Api.PropertySpec(){ type = "VirtualMachine", pathSet = new [] { "runtime.powerState" } }
                        } }
                    }, new Vim25Api.RetrieveOptions() );
                var result = vsphereSession.VimService.RetrievePropertiesEx( request ).returnval;

                if ( result == null )
                    throw new Exception( "Could not load vm power state" );

                foreach ( var dp in result.objects.Where( oc => oc.propSet != null ).SelectMany( oc => oc.propSet, ( oc, dp ) => new { oc, dp } ).Where( a => a.dp.val is Vim25Api.VirtualMachinePowerState ).Select( a => a.dp ) )
                    return ( Vim25Api.VirtualMachinePowerState ) dp.val;

                throw new Exception( "ALTERR_INSTANTBOOT_VMW_002" );
            }
            catch ( Exception ex )
            {
                L(nameof(GetVmPowerState), ex, "Vsphere exception");
                throw new Exception( "ALTERR_INSTANTBOOT_VMW_003" );
            }
        }

        /// <summary>
        /// Holds the vSphere lock until the power-on task completes, so keepalive ticks wait for
        /// the whole task.
        /// </summary>
        private void PowerOnVm( Vim25Api.ManagedObjectReference vmMO, Vim25Api.ManagedObjectReference hostMO )
        {
            try
            {
                lock ( vsphereSync )
                    TaskHelper.WaitForTask( vsphereSession, vsphereSession.VimService.PowerOnVM_Task( vmMO, hostMO ), logger );
            }
            catch ( Exception ex )
            {
                L(nameof(PowerOnVm), ex, "Vsphere exception");
                throw new Exception( "ALTERR_INSTANTBOOT_VMW_004" );
            }
        }

        /// <summary>
        /// Dispose calls this before DeleteVM. The lock is held through the wait, as with power-on.
        /// </summary>
        private void PowerOffVm( Vim25Api.ManagedObjectReference vmMO )
        {
            try
            {
                lock ( vsphereSync )
                    TaskHelper.WaitForTask( vsphereSession, vsphereSession.VimService.PowerOffVM_Task( vmMO ), logger );
            }
            catch ( Exception ex )
            {
                L(nameof(PowerOffVm), ex, "Vsphere exception");
                throw new Exception( "ALTERR_INSTANTBOOT_VMW_005" );
            }
        }

        /// <summary>
        /// Destroys the VM through Destroy_Task and waits for it under the lock. Dispose calls it
        /// only after attempting power-off.
        /// </summary>
        private void DeleteVM( Vim25Api.ManagedObjectReference vmMO )
        {
            try
            {
                lock ( vsphereSync )
                    TaskHelper.WaitForTask( vsphereSession, vsphereSession.VimService.Destroy_Task( vmMO ), logger );
            }
            catch ( Exception ex )
            {
                L(nameof(DeleteVM), ex, "Vsphere exception");
                throw new Exception( "ALTERR_INSTANTBOOT_VMW_006" );
            }
        }

        private void RemoveTarget( Vim25Api.ManagedObjectReference storageSystemMO, string device, Vim25Api.HostInternetScsiHbaStaticTarget[] targets )
        {
            try
            {
                lock ( vsphereSync )
                {
                    // A null or empty target list returns without calling vSphere, so teardown
                    // with no matching target does nothing here.
                    if ( targets == null || targets.Length == 0 )
                        return;
                    vsphereSession.VimService.RemoveInternetScsiStaticTargets( new Vim25Api.RemoveInternetScsiStaticTargetsRequest( storageSystemMO, device, targets ) );
                }
            }
            catch ( Exception ex )
            {
                L(nameof(RemoveTarget), ex, "Vsphere exception");
                throw new Exception( "ALTERR_INSTANTBOOT_VMW_007" );
            }
        }

        /// <summary>
        /// Removes only the static targets whose iSCSI name is this run's iqn, then rescans so the
        /// host drops their LUNs. It needs storageMO, iscsiAdapter and staticTargets to be set. If
        /// Dispose runs before GetTopologyTarget set them, the exception this throws is caught and
        /// logged there. The string argument is only the name used in log lines.
        /// </summary>
        void RemoveTargetAndRescanHBA( string s )
        {
            L(s, "removing iscsi target");
            RemoveTarget( storageMO, iscsiAdapter.device, staticTargets.Where( x => string.Equals( x.iScsiName, iqn ) ).ToArray() );
            L(s, "rescanning hba");
            RescanHBA( storageMO, iscsiAdapter.device );
        }

        /// <summary>
        /// Finds a host system. It creates a recursive container view of all HostSystem objects
        /// under the root folder, reads each one's name, and destroys the view in finally even if
        /// the read fails. On a vCenter connection it returns the host whose name equals the
        /// argument. On any other API type it returns the first host that has a name and ignores
        /// the argument. It returns null on an empty reply or no match, which Start reports as
        /// ALTERR_INSTANTBOOT_VMW_015.
        /// </summary>
        private Vim25Api.ManagedObjectReference GetHost( string name )
        {
            try
            {
                // obtain all hostsystem objects
                Vim25Api.RetrieveResult result;
                lock ( vsphereSync )
                {
                    var containerView = vsphereSession.VimService.CreateContainerView( new Vim25Api.CreateContainerViewRequest( vsphereSession.ServiceContent.viewManager, vsphereSession.ServiceContent.rootFolder, new[] { "HostSystem" }, true ) ).returnval;
                    try
                    {
                        result = vsphereSession.VimService.RetrievePropertiesEx( new Vim25Api.RetrievePropertiesExRequest( vsphereSession.ServiceContent.propertyCollector, new[]
                        {
                        new Vim25Api.PropertyFilterSpec() {
                            objectSet = new[] {
                                new Vim25Api.ObjectSpec() {
                                    // skip=true leaves the view object itself out of the results.
                                    // The traversal follows the view's "view" property to reach
                                    // the hosts whose names are collected.
                                    obj = containerView, skip = true,
                                    selectSet = new Vim25Api.SelectionSpec[] { new Vim25Api.TraversalSpec() { @type = "ContainerView", path = "view", skip = false, name = "traverseEntities" } }
                                }
                            },
                            propSet = new[]
                            {
                                new Vim25Api.PropertySpec()  { type = "HostSystem", pathSet = new[] { "name" } }
                            }
                        }
                    }, new Vim25Api.RetrieveOptions() ) ).returnval;
                    }
                    finally
                    {
                        vsphereSession.VimService.DestroyView( containerView );
                    }

                    if ( result == null )
                        return null;
                }

                if ( vsphereSession.ServiceContent.about.apiType == "VirtualCenter" ) //VirtualCenter
                    return result.objects.Where( obj => obj.propSet.Any( prop => ( prop.name == "name" ) && ( ( string ) prop.val ) == name ) ).Select( obj => obj.obj ).FirstOrDefault();
                else //ESX
                    return result.objects.Where( obj => obj.propSet.Any( prop => ( prop.name == "name" ) ) ).Select( obj => obj.obj ).FirstOrDefault();
            }
            catch ( Exception ex )
            {
                L(nameof(GetHost), ex, "vsphere exception");
                throw new Exception( "ALTERR_INSTANTBOOT_VMW_008" );
            }
        }

        /// <summary>
        /// Reads configManager.storageSystem of the host and returns the first managed object
        /// reference in the reply, or null if there is none. Start stops with
        /// ALTERR_INSTANTBOOT_VMW_016 on null.
        /// </summary>
        private Vim25Api.ManagedObjectReference GetStorageSystem( Vim25Api.ManagedObjectReference hostMO )
        {
            try
            {
                lock ( vsphereSync )
                {
                    var service = vsphereSession.VimService;
                    var props = vsphereSession.ServiceContent.propertyCollector;
                    var request = new Vim25Api.RetrievePropertiesExRequest( props,
                        new[]
                        {
                        new Vim25Api.PropertyFilterSpec(){ objectSet = new []{ new Vim25Api.ObjectSpec(){ obj = hostMO } }, propSet = new []
                        {
                            new Vim25Api.PropertySpec(){ type = "HostSystem", pathSet = new [] { "configManager.storageSystem" } }
                        } }
                        }, new Vim25Api.RetrieveOptions() );
                    var result = service.RetrievePropertiesEx( request ).returnval;

                    if ( result == null )
                        throw new Exception( "Could not load config" );

                    return result.objects.Where( oc => oc.propSet != null ).SelectMany( oc => oc.propSet, ( oc, dp ) => new { oc, dp } ).Where( a => a.dp.val is Vim25Api.ManagedObjectReference ).Select( a => a.dp ).Select( dp => ( Vim25Api.ManagedObjectReference ) dp.val ).FirstOrDefault();
                }
            }
            catch ( Exception ex )
            {
                L(nameof(GetStorageSystem), ex, "vsphere exception");
                throw new Exception( "ALTERR_INSTANTBOOT_VMW_009" );
            }
        }

        /// <summary>
        /// Reads config.storageDevice, which carries the host bus adapters, SCSI LUNs and SCSI
        /// topology used by Start and GetTopologyTarget. Each call returns a new snapshot, so it is
        /// read again after every rescan.
        /// </summary>
        private Vim25Api.HostStorageDeviceInfo GetStorageDeviceInfo( Vim25Api.ManagedObjectReference hostMO )
        {
            try
            {
                lock ( vsphereSync )
                {
                    var service = vsphereSession.VimService;
                    var props = vsphereSession.ServiceContent.propertyCollector;
                    var request = new Vim25Api.RetrievePropertiesExRequest( props,
                        new[]
                        {
                        new Vim25Api.PropertyFilterSpec(){ objectSet = new []{ new Vim25Api.ObjectSpec(){ obj = hostMO } }, propSet = new []
                        {
                            new Vim25Api.PropertySpec(){ type = "HostSystem", pathSet = new [] { "config.storageDevice" } }
                        } }
                        }, new Vim25Api.RetrieveOptions() );
                    var result = service.RetrievePropertiesEx( request ).returnval;

                    if ( result == null )
                        throw new Exception( "Could not load config" );

                    return result.objects.Where( oc => oc.propSet != null ).SelectMany( oc => oc.propSet, ( oc, dp ) => new { oc, dp } ).Where( a => a.dp.val is Vim25Api.HostStorageDeviceInfo ).Select( a => a.dp ).Select( dp => ( Vim25Api.HostStorageDeviceInfo ) dp.val ).FirstOrDefault();
                }
            }
            catch ( Exception ex )
            {
                L(nameof(GetStorageDeviceInfo), ex, "vsphere exception");
                throw new Exception( "ALTERR_INSTANTBOOT_VMW_010" );
            }
        }

        /// <summary>
        /// Returns the whole configManager structure. GetTopologyTarget uses its iscsiManager to
        /// ask which NICs are bound to the adapter.
        /// </summary>
        private Vim25Api.HostConfigManager GetHostConfigManager( Vim25Api.ManagedObjectReference hostMO )
        {
            try
            {
                lock ( vsphereSync )
                {
                    var service = vsphereSession.VimService;
                    var props = vsphereSession.ServiceContent.propertyCollector;
                    var request = new Vim25Api.RetrievePropertiesExRequest( props,
                        new[]
                        {
                        new Vim25Api.PropertyFilterSpec(){ objectSet = new []{ new Vim25Api.ObjectSpec(){ obj = hostMO } }, propSet = new []
                        {
                            new Vim25Api.PropertySpec(){ type = "HostSystem", pathSet = new [] { "configManager" } }
                        } }
                        }, new Vim25Api.RetrieveOptions() );
                    var result = service.RetrievePropertiesEx( request ).returnval;

                    if ( result == null )
                        throw new Exception( "Could not load config" );

                    return result.objects.Where( oc => oc.propSet != null ).SelectMany( oc => oc.propSet, ( oc, dp ) => new { oc, dp } ).Where( a => a.dp.val is Vim25Api.HostConfigManager ).Select( a => a.dp ).Select( dp => ( Vim25Api.HostConfigManager ) dp.val ).FirstOrDefault();
                }
            }
            catch ( Exception ex )
            {
                L(nameof(GetHostConfigManager), ex, "vsphere exception");
                throw new Exception( "ALTERR_INSTANTBOOT_VMW_049" );
            }
        }

        /// <summary>
        /// Asks the host's iSCSI manager for the port info of network adapters bound to the given
        /// iSCSI adapter. A null reply makes ToArray throw, which surfaces as
        /// ALTERR_INSTANTBOOT_VMW_050.
        /// </summary>
        private Vim25Api.IscsiPortInfo[] QueryBoundVnics( Vim25Api.HostConfigManager hostConfigManager, string iscsiHbaName )
        {
            try
            {
                lock ( vsphereSync )
                    return vsphereSession.VimService.QueryBoundVnics( new Vim25Api.QueryBoundVnicsRequest( hostConfigManager.iscsiManager, iscsiHbaName ) ).returnval.ToArray();
            }
            catch ( Exception ex )
            {
                L(nameof(QueryBoundVnics), ex, "vsphere exception");
                throw new Exception( "ALTERR_INSTANTBOOT_VMW_050" );
            }
        }

        /// <summary>
        /// Adds one static target at ip:port named with this run's IQN, with CHAP turned off. The
        /// *Specified flags make the SOAP serializer send the matching boolean and port fields,
        /// which it would otherwise leave out.
        /// </summary>
        private void AddTarget( Vim25Api.ManagedObjectReference storageSystemMO, string device, string ip, string targetName, int port )
        {
            try
            {
                lock ( vsphereSync )
                {
                    var target = new Vim25Api.HostInternetScsiHbaStaticTarget()
                    {
                        address = ip,
                        iScsiName = targetName,
                        authenticationProperties = new Vim25Api.HostInternetScsiHbaAuthenticationProperties()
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

                    vsphereSession.VimService.AddInternetScsiStaticTargets( new Vim25Api.AddInternetScsiStaticTargetsRequest( storageSystemMO, device, new[] { target } ) );
                }
            }
            catch ( Exception ex )
            {
                L(nameof(AddTarget), ex, "vsphere exception");
                throw new Exception( "ALTERR_INSTANTBOOT_VMW_011" );
            }
        }

        /// <summary>
        /// Rescans the adapter so the host discovers added targets and their LUNs, or forgets
        /// removed ones.
        /// </summary>
        private void RescanHBA( Vim25Api.ManagedObjectReference storageSystemMO, string device )
        {
            try
            {
                lock ( vsphereSync )
                    vsphereSession.VimService.RescanHba( storageSystemMO, device );
            }
            catch ( Exception ex )
            {
                L(nameof(RescanHBA), ex, "vsphere exception");
                throw new Exception( "ALTERR_INSTANTBOOT_VMW_012" );
            }
        }

        /// <summary>
        /// Returns the first local address from IpHelper with the false flag, or null when there is
        /// none. This is the fallback address for the iSCSI target.
        /// </summary>
        IPAddress LocalIPAddress()
        {
            return IpHelper.GetLocalIpAddresses(false).FirstOrDefault();
        }

        /// <summary>
        /// Logs each non-null topology target on one line with its key, LUN list, transport type
        /// and iSCSI name. It is called only just before GetTopologyTarget throws, to record what
        /// the host reported.
        /// </summary>
        private void TraceTopology(string s, Vim25Api.HostScsiTopologyInterface topology)
        {
            for (int i = 0; i < topology.target.Length; i++)
            {
                if (topology.target[i] != null)
                {
                    var temp_str = new StringBuilder(string.Format("target[{0}]: key:{1} ", i, topology.target[i].key));
                    if (topology.target[i].lun != null)
                    {
                        temp_str.Append("lun: ");
                        foreach (var lun in topology.target[i].lun)
                            temp_str.Append(lun.ToString() + ",");
                    }
                    if (topology.target[i].transport != null)
                    {
                        temp_str.Append(string.Format(" transport: {0} ", topology.target[i].transport.GetType()));
                        if (((Vim25Api.HostInternetScsiTargetTransport)topology.target[i].transport).iScsiName != null)
                            temp_str.Append("iScsiName: " + ((Vim25Api.HostInternetScsiTargetTransport)topology.target[i].transport).iScsiName + " ");
                    }
                    L(s, temp_str.ToString());
                }
            }
        }

        /// <summary>
        /// Builds and boots the instant-boot VM in this order: session and keepalive, host and
        /// iSCSI adapter lookup, config rewrite, opening backup disks, starting the iSCSI server,
        /// registering its target on the host, mapping disks to LUNs, then creating and powering on
        /// the VM. The server must be listening before the host rescans, and LUN numbers come from
        /// connections, so disks must be opened before mapping. If any step throws, ok stays false
        /// and the finally block calls Dispose before the exception leaves Start.
        /// </summary>
        public void Start()
        {
            bool ok = false;
            try
            {
                // create session
                L(nameof(Start), "Creating vSphere session");
                // Assumes the credentials are a UserAccountCredential. Any other type throws here,
                // and the finally block then runs cleanup.
                var vhc = ( UserAccountCredential ) parameters.RestoreToHost.Credentials;


                vsphereSession = new SessionManager( parameters.RestoreToHost.HostAddress, parameters.RestoreToHost.SsoAddress, vhc.Username, vhc.Password, parameters.RestoreToHost.HostPorts.ToList(), parameters.RestoreToHost.SsoCertificatePath, parameters.RestoreToHost.SsoCertificatePrivateKeyPassword, parameters.RestoreToHost.SsoUseDefaultCertificate, logger );

                // start session keep alive timer
                L(nameof(Start), "Starting vSphere keepalive timer");
                // The first tick comes after 60 seconds, then one every 60 seconds. Each tick
                // pings the session under the vSphere lock.
                vsphereKeepaliveTimer = new Timer( KeepSessionAlive, this, 60000, 60000 );

                // validate host type
                if ( parameters.RestoreToHost.HostType != HostType.VmWare )
                {
                    L(nameof(Start), "supplied host is not a vmware host");
                    throw new Exception( "ALTERR_INSTANTBOOT_VMW_013" );
                }

                // validate host name
                if ( parameters.RestoreToHost.HostAddress != vsphereSession.VddkHost )
                {
                    L(nameof(Start), "specified host is not available in the connected session");
                    throw new Exception( "ALTERR_INSTANTBOOT_VMW_014" );
                }

                // retrieve host
                L(nameof(Start), "Retrieving host");
                var hostMO = GetHost( parameters.RestoreToHost.HostName );
                if ( hostMO == null )
                {
                    L(nameof(Start), "could not find matching host");
                    throw new Exception( "ALTERR_INSTANTBOOT_VMW_015" + "|^|" + parameters.RestoreToHost.HostName );
                }

                // retrieve host storage system
                L(nameof(Start), "Getting storage system");
                storageMO = GetStorageSystem( hostMO );
                if ( storageMO == null )
                {
                    L(nameof(Start), "could not retrieve the host's storage system");
                    throw new Exception( "ALTERR_INSTANTBOOT_VMW_016" );
                }

                // get host storage device info
                L(nameof(Start), "Getting storage device info");
                var devices = GetStorageDeviceInfo( hostMO );
                if ( devices == null )
                {
                    L(nameof(Start), "unable to retrieve storage device info for host storage system");
                    throw new Exception( "ALTERR_INSTANTBOOT_VMW_017" );
                }

                // get iscsi host bus adapter
                L(nameof(Start), "Getting iscsi adapter");
                // The first iSCSI adapter in the host's adapter list is used for the whole run.
                iscsiAdapter = devices.hostBusAdapter.OfType<Vim25Api.HostInternetScsiHba>().FirstOrDefault();
                if ( iscsiAdapter == null )
                {
                    L(nameof(Start), "Did not find an iscsi adapter");
                    throw new Exception( "ALTERR_INSTANTBOOT_VMW_018" );
                }

                L(nameof(Start), "Backup folder: {0}", parameters.RestoreFromLocation);
                // Substring(1) drops the first character of the timestamp extension for this log
                // line only.
                L(nameof(Start), "Version: {0}", factory.PathTimestampProvider.GetDateTimeExtension(parameters.VersionTime).Substring(1));
                if (backupfiles == null)
                {
                    L(nameof(Start), "backup file list is null");
                    throw new Exception("ALTERR_INSTANTBOOT_VMW_019");
                }

                // With DisableNicCard set, every virtual NIC stays in the config but has
                // startConnected set to false. A NIC with no connectable section aborts the run
                // with ALTERR_INSTANTBOOT_VMW_020.
                if ( parameters.DisableNicCard )
                {
                    L(nameof(Start), "Disabling all NICs");
                    var vEthernet = vmConfig.hardware.device.OfType<Vim25Api.VirtualEthernetCard>().ToList();
                    L(nameof(Start), "Found {0} NICs in vm config", vEthernet.Count);
                    foreach ( var nic in vEthernet )
                    {
                        L(nameof(Start), "removing NIC");
                        if ( nic.connectable == null )
                        {
                            L(nameof(Start), "cannot disable nic as the connectable property isn't present");
                            throw new Exception( "ALTERR_INSTANTBOOT_VMW_020" );
                        }

                        nic.connectable.startConnected = false;
                    }
                }
                else
                    L(nameof(Start), "Will not disable NIC");

                L(nameof(Start), "datastore name: {0}", parameters.DataStoreName);

                // update vm config to match current environment
                vmConfig.uuid = null;
                // Together with uuid just above, these identity fields are cleared so the created
                // VM does not carry the backed-up VM's values.
                vmConfig.instanceUuid = null;
                vmConfig.locationId = null;
                var backupName = parameters.NewRestoreVmName;
                // The suffix " [Instant Boot]" is 15 characters, so the base name is cut to 65.
                // For example, a 70-character name becomes its first 65 characters plus the
                // suffix, 80 in all. Names of 65 characters or fewer are kept whole.
                if (parameters.NewRestoreVmName.Length > (80 - " [Instant Boot]".Length))
                {
                    backupName = backupName.Substring(0, 80 - " [Instant Boot]".Length);
                    L(MethodBase.GetCurrentMethod().Name, "The maximum VM name supported by esx is 80 characters. VM name truncated from " + parameters.NewRestoreVmName + " to " + backupName);
                }
                vmConfig.name = backupName + " [Instant Boot]";

                L(nameof(Start), "instant boot vm name: {0}", vmConfig.name);
                // Log, snapshot and suspend directories are cleared, and the VM path becomes just
                // the bracketed datastore name, so the config no longer refers to the backed-up
                // locations.
                if ( vmConfig.files != null )
                {
                    L(nameof(Start), "updating vm file paths");
                    vmConfig.files.logDirectory = null;
                    vmConfig.files.snapshotDirectory = null;
                    vmConfig.files.suspendDirectory = null;
                    if ( vmConfig.files.vmPathName != null )
                        vmConfig.files.vmPathName = "[" + parameters.DataStoreName + "]";
                }
                else
                    L(nameof(Start), "Not updating vm file paths");

               
                L(nameof(Start), "opening virtual disks from backup");
                // Only flat version 2 and SE sparse backings are accepted. For those, the uuid is
                // read before the backing file name is pointed at the target datastore and
                // contentId is cleared. Any other backing type aborts with
                // ALTERR_INSTANTBOOT_VMW_025.
                foreach ( var vd in vmConfig.hardware.device.OfType<Vim25Api.VirtualDisk>().Select( disk => disk ) )
                {
                    string uuid;
                    if ( vd.backing is Vim25Api.VirtualDiskFlatVer2BackingInfo )
                    {
                        var backing = ( Vim25Api.VirtualDiskFlatVer2BackingInfo ) vd.backing;
                        uuid = backing.uuid;

                        L(nameof(Start), "updating backing filename");
                        backing.fileName = "[" + parameters.DataStoreName + "]";
                        backing.contentId = null;
                    }
                    else if ( vd.backing is Vim25Api.VirtualDiskSeSparseBackingInfo )
                    {
                        var backing = ( Vim25Api.VirtualDiskSeSparseBackingInfo ) vd.backing;
                        uuid = backing.uuid;

                        L(nameof(Start), "updating backing filename");
                        backing.fileName = "[" + parameters.DataStoreName + "]";
                        backing.contentId = null;
                    }
                    else
                    {
                        L(nameof(Start), "Disk backing info is of an incompatible type: " + vd.backing?.GetType());
                        throw new Exception( "ALTERR_INSTANTBOOT_VMW_025" );
                    }
                    L(nameof(Start), string.Format( "Opening disk UUID={0} Backing={1}", uuid, vd.backing.GetType() ));

                    // find matching file
                    var cmpvalue = uuid + ".vmdk";
                    L(nameof(Start), "finding backupfile " + cmpvalue);
                    // Matches the backup file whose name ends in the disk uuid plus ".vmdk",
                    // ignoring case. A disk with no match is skipped and gets no connection and no
                    // LUN.
                    var file = backupfiles.FirstOrDefault( x => x.Filename.EndsWith( cmpvalue, StringComparison.OrdinalIgnoreCase ) );
                    if ( file == null )
                    {
                        L(nameof(Start), "backup file not found - assuming it is excluded");
                        continue;
                    }

                    L(nameof(Start), "Opening disk");

                    // open disk
                    var conn = new Connection()
                    {
                        diskKey = vd.key,
                        diskUUID = uuid,
                        VirtualDisk = vd
                    };
                    // The connection is added before its streams open, so a failure below still
                    // leaves it in the list for Dispose to clean up.
                    connections.Add(conn);
                    L(nameof(Start), "added connection with key {0}", conn.diskKey);
                    // open backup disk
                    L(nameof(Start), "opening virtual disk from backup");
                    // Reads the disk content from the backup store, decrypting with encryptionKey
                    // when one was built.
                    conn.onePassStream = new OnePassStream(_storeRestoreSession, file, encryptionKey);

                    L(nameof(Start), "creating diff file");
                    // One diff file per disk, named by the disk uuid, inside the run's temporary
                    // folder.
                    var diffPath = Paths.CombineMultiple( tempFolder.FolderPath, uuid + ".diff" );
                    L(nameof(Start), "diff file path: {0}", diffPath);

                    try
                    {
                        // Layers the local diff file over the backup stream. AttachRestoredStream,
                        // StartMerge and CleanupRestoreStreamsForRetry later act on this stream.
                        // Any error here is reported as ALTERR_INSTANTBOOT_VMW_022, with the cause
                        // only in the log.
                        conn.differencingStream = new DifferencingStream(conn.onePassStream, diffPath, false, 1024 * 1024 * 2);
                    }
                    catch ( Exception ex )
                    {
                        L(nameof(Start), ex, "Error while opening virtual disk from backup");
                        throw new Exception( "ALTERR_INSTANTBOOT_VMW_022" );
                    }

                    L(nameof(Start), "creating one pass image");
                    // Wraps the differencing stream as a Disk so the iSCSI target can serve it.
                    conn.onePassImage = new OnePassImage(conn.diskUUID, conn.differencingStream, null, false);

                    L(nameof(Start), "virtual disk opened from backup");
                }

                L(nameof(Start), "Removing invalid connections from list");
                // Walks backwards so that RemoveAt does not shift entries not yet visited. An
                // entry lacking a uuid or an image is disposed and dropped, so the remaining
                // positions line up with the LUNs built next.
                for ( int i = connections.Count - 1; i >= 0; i-- )
                {
                    if ( connections[i].diskUUID == null || connections[i].onePassImage == null )
                    {
                        L(nameof(Start), "found invalid connection");
                        connections[i].Dispose();
                        connections.RemoveAt( i );
                    }

                }
                // images keeps the order of connections. The mapping loop below looks for the host
                // LUN whose number equals each connection's index, so image n is expected to
                // appear as LUN n.
                var images = connections.Select( conn => conn.onePassImage ).Cast<Disk>().ToList();
                
                // A new GUID for every run makes the IQN unique, so each later lookup by iScsiName
                // finds only this run's target.
                iqn = parameters.ISCSIiqn + ":" + Guid.NewGuid().ToString();
                L(nameof(Start), "iscsi IQN: {0}", iqn);

                L(nameof(Start), "starting iscsi service");
                iscsiServer = new ISCSIServer();
                iscsiServer.AddTarget( new ISCSITarget( iqn, images ) );
                try
                {
                    // Started before GetTopologyTarget so that the host's rescan can reach the
                    // target. A start failure keeps the inner exception.
                    iscsiServer.Start( parameters.ISCSIPort );
                }
                catch ( Exception ex )
                {
                    L(nameof(Start), ex, "error while starting iscsi server");
                    throw new Exception( "ALTERR_INSTANTBOOT_VMW_026", ex );
                }

                // Registers the target on the host and returns the host's view of it. devices is
                // replaced with the post-rescan snapshot, whose scsiLun list includes the new
                // LUNs.
                var foundTarget = GetTopologyTarget(hostMO, nameof(Start), out devices);

                var diskUUIDs = new List<string>();
                L(nameof(Start), "updating vm config to use iscsi disks");
                // For each connection, with lun as its index, the backing is swapped for a raw
                // device mapping in virtual compatibility mode. The new backing copies the
                // datastore, disk mode, file name and disk uuid. The topology LUN with the same
                // number is found, and its SCSI LUN, matched by key, supplies lunUuid and
                // deviceName. The two branches differ only in their error codes.
                for ( int lun = 0; lun < connections.Count; lun++ )
                {
                    var conn = connections[lun];
                    L(nameof(Start), string.Format( "Processing disk (lun={0} uuid={1} backing={2})", lun, conn.diskUUID, conn.VirtualDisk.backing.GetType() ));

                    var vd = conn.VirtualDisk;
                    var backing = vd.backing;

                    if ( backing is Vim25Api.VirtualDiskFlatVer2BackingInfo )
                    {
                        var bFlat = ( Vim25Api.VirtualDiskFlatVer2BackingInfo ) backing;
                        L(nameof(Start), "Configuring disk connection with uuid: {0}", bFlat.uuid);

                        var newBacking = new Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo();
                        vd.backing = newBacking;

                        newBacking.compatibilityMode = "virtualMode";
                        // contentId was set to null on this same backing object in the first disk
                        // loop, so null is what gets copied.
                        newBacking.contentId = bFlat.contentId;
                        ((Vim25Api.VirtualDeviceFileBackingInfo)newBacking).datastore = ((Vim25Api.VirtualDeviceFileBackingInfo)bFlat).datastore;
                        newBacking.diskMode = bFlat.diskMode;
                        ((Vim25Api.VirtualDeviceFileBackingInfo)newBacking).fileName = ((Vim25Api.VirtualDeviceFileBackingInfo)bFlat).fileName;
                        newBacking.uuid = conn.diskUUID;

                        L(nameof(Start), "finding vsphere iscsi LUN to attach");
                        // For example, the third connection has index 2 and needs the topology LUN
                        // numbered 2. If the host reported none, the run aborts with
                        // ALTERR_INSTANTBOOT_VMW_035.
                        var foundLun = foundTarget.lun.FirstOrDefault( x => x.lun == lun );
                        if ( foundLun == null )
                        {
                            L(nameof(Start), "could not find iscsi lun that matches virtual disk");
                            throw new Exception( "ALTERR_INSTANTBOOT_VMW_035" );
                        }

                        L(nameof(Start), "retrieving iscsi lun information from vsphere");
                        var scsiLun = devices.scsiLun.FirstOrDefault( x => x.key == foundLun.scsiLun ); //find the Scsi Lun which matches the target
                        if ( scsiLun == null )
                        {
                            L(nameof(Start), "could not attach iscsi lun to virtual disk in vm config");
                            throw new Exception( "ALTERR_INSTANTBOOT_VMW_036" );
                        }
                        newBacking.lunUuid = scsiLun.uuid;
                        newBacking.deviceName = scsiLun.deviceName;
                        // Collects the uuid of every mapped disk for BuildConfigSpec.
                        diskUUIDs.Add( newBacking.uuid );
                        L(nameof(Start), "disk successfully attached to config");
                    }
                    else if ( backing is Vim25Api.VirtualDiskSeSparseBackingInfo )
                    {
                        var bFlat = ( Vim25Api.VirtualDiskSeSparseBackingInfo ) backing;

                        L(nameof(Start), "Configuring disk connection with uuid: {0}", bFlat.uuid);

                        var newBacking = new Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo();
                        vd.backing = newBacking;

                        newBacking.compatibilityMode = "virtualMode";
                        newBacking.contentId = bFlat.contentId;
                        ((Vim25Api.VirtualDeviceFileBackingInfo)newBacking).datastore = ((Vim25Api.VirtualDeviceFileBackingInfo)bFlat).datastore;
                        newBacking.diskMode = bFlat.diskMode;
                        ((Vim25Api.VirtualDeviceFileBackingInfo)newBacking).fileName = ((Vim25Api.VirtualDeviceFileBackingInfo)bFlat).fileName;
                        newBacking.uuid = conn.diskUUID;

                        L(nameof(Start), "finding vsphere iscsi LUN to attach");
                        var foundLun = foundTarget.lun.FirstOrDefault( x => x.lun == lun );
                        if ( foundLun == null )
                        {
                            L(nameof(Start), "could not find iscsi lun that matches virtual disk");
                            throw new Exception( "ALTERR_INSTANTBOOT_VMW_038" );
                        }

                        L(nameof(Start), "retrieving iscsi lun information from vsphere");
                        var scsiLun = devices.scsiLun.FirstOrDefault( x => x.key == foundLun.scsiLun ); //find the Scsi Lun which matches the target
                        if ( scsiLun == null )
                        {
                            L(nameof(Start), "could not attach iscsi lun to virtual disk in vm config");
                            throw new Exception( "ALTERR_INSTANTBOOT_VMW_039" );
                        }
                        newBacking.lunUuid = scsiLun.uuid;
                        newBacking.deviceName = scsiLun.deviceName;
                        diskUUIDs.Add( newBacking.uuid );
                        L(nameof(Start), "disk successfully attached to config");
                    }
                    else
                    {
                        L(nameof(Start), "Disk backing info is of an incompatible type");
                        throw new Exception( "ALTERR_INSTANTBOOT_VMW_040" );
                    }
                }


                L(nameof(Start), "building vm config specification");
                var hasIsoDevices = false;

                // Builds the create spec from the rewritten config for the connected server's API
                // version, passing the uuids of the mapped disks.
                var configSpec = Helpers.VirtualMachineHelper.BuildConfigSpec(vmConfig, vsphereSession.ServiceContent.about.apiVersion,  true,
                    out hasIsoDevices, diskUUIDs, null, vsphereSession);

                #region backupVm
                L(nameof(Start), "retrieving vsphere objects necessary for boot vm creation");

                Vim25Api.ManagedObjectReference vmFolderMor = null;
                Vim25Api.ManagedObjectReference childHostMor = null;
                Vim25Api.ManagedObjectReference resourcepoolMor = null;

                // On vCenter, the host, its datacenter's VM folder and the host's resource pool
                // are all looked up by host name. On a direct host connection, the VM folder and
                // the first resource pool are used, and childHostMor stays null.
                if (vsphereSession.ServiceContent.about.apiType == "VirtualCenter")
                {
                    L(nameof(Start), "host is vcenter");
                    childHostMor = HostHelper.GetHostManagedObjectReferenceByHostName(vsphereSession, parameters.RestoreToHost.HostName, logger);

                    //Retrieve Host DatacenterMor by its name
                    var hostDatacenterMor = DatacenterHelper.GetHostDatacenterMorByHostName(vsphereSession, parameters.RestoreToHost.HostName, logger);

                    //Retrieve VmFolderMOR
                    vmFolderMor = DataAccessHelper.GetPropertyMor(vsphereSession, hostDatacenterMor, "Datacenter", "vmFolder", null);
                    resourcepoolMor = ResourcePoolHelper.GetHostResourcePoolMorByHostMor(vsphereSession, childHostMor, null);
                }
                else
                {
                    L(nameof(Start), "host is esx");
                    vmFolderMor = DatacenterHelper.GetVmFolder(vsphereSession, logger);
                    resourcepoolMor = ResourcePoolHelper.GetFirstResourcePool(vsphereSession, null);
                }

                // Both lookups must succeed before creation; ALTERR_INSTANTBOOT_VMW_041 and 042
                // tell the two cases apart.
                if (vmFolderMor == null)
                {
                    L(nameof(Start), "vmFolderMor was null");
                    throw new Exception("ALTERR_INSTANTBOOT_VMW_041");
                }

                if (resourcepoolMor == null)
                {
                    L(nameof(Start), "resourcePoolMor is null");
                    throw new Exception("ALTERR_INSTANTBOOT_VMW_042");
                }

                #endregion

                #region vmCreate
                L(nameof(Start), "creating VM");
                // This lock and the one inside CreateVM_Task are the same reentrant lock. Holding
                // it through WaitForTaskAndGetMor keeps keepalive ticks out until the VM exists.
                // The reference stored here is what Dispose later powers off and deletes.
                lock ( vsphereSync )
                    RestoreVirtualMachineMor = TaskHelper.WaitForTaskAndGetMor( vsphereSession, CreateVM_Task( vmFolderMor, configSpec, resourcepoolMor, childHostMor ), logger );
                #endregion

                L(nameof(Start), "starting vm");
                PowerOnVm( RestoreVirtualMachineMor, hostMO );

                L(nameof(Start), "instant boot initialization complete");
                // Set last, so any earlier throw leaves ok false.
                ok = true;
            }
            finally
            {
                // Cleanup happens on failure only. After success the caller owns the running VM
                // and must call Dispose itself.
                if ( !ok )
                    Dispose();
            }
        }

        /// <summary>
        /// Registers this run's iSCSI target on the host and returns the host's topology entry for
        /// it, trying local addresses in turn. Each attempt adds the static target, rescans,
        /// refreshes devices and iscsiAdapter, then checks for the static target and the topology
        /// target. A miss removes the target, rescans, drops that address and tries the next one.
        /// After logging the topology, it throws ALTERR_INSTANTBOOT_VMW_031, 032 or 033 when the
        /// final attempt finds no target list, no target, or a target without LUNs.
        /// </summary>
        Vim25Api.HostScsiTopologyTarget GetTopologyTarget(Vim25Api.ManagedObjectReference hostMO, string s, out Vim25Api.HostStorageDeviceInfo devices)
        {
            // get host config manager
            L(s, "Getting host config manager");
            var hostConfigManager = GetHostConfigManager(hostMO);
            if (hostConfigManager == null)
            {
                L(s, "unable to retrieve host config manager");
                throw new Exception("ALTERR_INSTANTBOOT_VMW_048");
            }

            //  get iscsi StorageDevice bound network ip address
            IPAddress iscsiBoundNetworkIP = null;

            // get all local ip addresses so we have a list of alternatives if the first
            // one doesn't work as an iscsi target
            var localIpAddresses = IpHelper.GetLocalIpAddresses(true);

            // When the host reports that the adapter supports port binding, the first candidate is
            // a local address sharing a subnet with a bound NIC. When the field is absent or
            // notsupported, the plain first local address is used.
            if (iscsiAdapter.networkBindingSupportSpecified && iscsiAdapter.networkBindingSupport != Vim25Api.HostInternetScsiHbaNetworkBindingSupportType.notsupported)
            {
                var iscsiPortInfo = QueryBoundVnics(hostConfigManager, iscsiAdapter.device);
                L(s, "Number of Bounded Vnics found: " + iscsiPortInfo.Length);
                iscsiBoundNetworkIP = GetIscsiBoundNetworkIp(iscsiPortInfo);
            }
            else
                iscsiBoundNetworkIP = LocalIPAddress();

            var retrying = true;
            Vim25Api.HostScsiTopologyInterface topologyIface = null;
            Vim25Api.HostScsiTopologyTarget foundTarget = null;
            do
            {
                L(s, string.Format("local ip address: {0}", iscsiBoundNetworkIP));

                // add iscsi target to host
                L(s, "adding iscsi target to host");
                // The port must be the one the iSCSI server was started on, which is
                // parameters.ISCSIPort in both places.
                AddTarget(storageMO, iscsiAdapter.device, iscsiBoundNetworkIP.ToString(),
                    iqn, parameters.ISCSIPort);

                // rescan iscsi target for devices
                L(s, "rescanning iscsi targets on host");
                RescanHBA(storageMO, iscsiAdapter.device);

                // get host updated storage device info
                L(s, "getting storage device info from host");
                // This refreshed snapshot is also what the caller receives through the out
                // parameter.
                devices = GetStorageDeviceInfo(hostMO);
                if (devices == null)
                {
                    L(s, "unable to retrieve storage device info for host storage system");
                    throw new Exception("ALTERR_INSTANTBOOT_VMW_027");
                }

                // get updated iscsi host bus adapter
                L(s, "getting iscsi adapter info from host");
                // Read again from the new snapshot, because the earlier adapter object does not
                // show the target just added.
                iscsiAdapter = devices.hostBusAdapter.OfType<Vim25Api.HostInternetScsiHba>().FirstOrDefault();
                if (iscsiAdapter == null)
                {
                    L(s, "unable to find iscsi initiator on host");
                    throw new Exception("ALTERR_INSTANTBOOT_VMW_028");
                }

                // Kept in the field so RemoveTargetAndRescanHBA can remove the entry carrying this
                // run's IQN.
                staticTargets = iscsiAdapter.configuredStaticTarget;
                L(s, "getting iscsi static targets");
                // The static target must show up in the refreshed adapter. If it does not, the run
                // aborts at once with 029 instead of trying another address.
                var ourStaticTarget = staticTargets.FirstOrDefault(x => x.iScsiName == iqn);
                if (ourStaticTarget == null)
                {
                    L(s, "could not find iscsi static target");
                    throw new Exception("ALTERR_INSTANTBOOT_VMW_029");
                }

                // retrieve iscsi topology
                L(s, "retrieving scsi topology");
                // The topology entry for the adapter is matched by the adapter's key.
                topologyIface = devices.scsiTopology.adapter.FirstOrDefault(x => x.adapter == iscsiAdapter.key);
                if (topologyIface == null)
                {
                    L(s, "Could not discover iscsi topology on host");
                    throw new Exception("ALTERR_INSTANTBOOT_VMW_030");
                }

                // find our topology target
                L(s, "looking for target in iscsi topology");
                // Only a target with an iSCSI transport whose name equals this run's IQN counts as
                // found.
                foundTarget = (topologyIface?.target?.FirstOrDefault(x => (x.transport != null) &&
                            (x.transport is Vim25Api.HostInternetScsiTargetTransport) &&
                            (((Vim25Api.HostInternetScsiTargetTransport)x.transport).iScsiName == iqn)));

                // Example with two candidate addresses: the first attempt misses, so its target is
                // removed, that address is dropped and the second is tried. If that also misses,
                // the list is empty, the loop ends with foundTarget null, and the checks below
                // throw.
                if ((topologyIface.target == null) || (foundTarget == null))
                {
                    // remove our target - use it only 1 time
                    RemoveTargetAndRescanHBA(s);

                    // try with another IP. If the value is null, the loop will end!
                    L(s, string.Format("Removing IP: {0} from list.", iscsiBoundNetworkIP));
                    localIpAddresses.RemoveAt(localIpAddresses.IndexOf(iscsiBoundNetworkIP));
                    iscsiBoundNetworkIP = localIpAddresses.FirstOrDefault();
                    if (iscsiBoundNetworkIP != null)
                        L(s, string.Format("Trying local IP: {0} for iScsi target.", iscsiBoundNetworkIP));
                }
                else
                {
                    // success, stop retry
                    L(s, "Stop retry.");
                    retrying = false;
                }
            } while (retrying && iscsiBoundNetworkIP != null);

            if (foundTarget != null)
                L(s, string.Format("foundTarget.key:{0} lun:{1}", foundTarget.key, foundTarget.lun?.Length));

            // These checks run after the loop. When the last attempt missed, its static target has
            // already been removed.
            if (topologyIface.target == null)
            {
                TraceTopology(s, topologyIface);
                throw new Exception("ALTERR_INSTANTBOOT_VMW_031");
            }

            if (foundTarget == null)
            {
                TraceTopology(s, topologyIface);
                throw new Exception("ALTERR_INSTANTBOOT_VMW_032");
            }

            if (foundTarget.lun == null)
            {
                TraceTopology(s, topologyIface);
                throw new Exception("ALTERR_INSTANTBOOT_VMW_033");
            }

            return foundTarget;
        }

        /// <summary>
        /// Scans bound NICs in order and, within each, the local addresses (false flag list),
        /// returning the first local address that lies in the NIC's subnet by its IP and mask. For
        /// example, a bound NIC with a 24-bit mask matches a local address sharing its first three
        /// octets. It falls back to LocalIPAddress when nothing matches or no NICs are bound.
        /// </summary>
        IPAddress GetIscsiBoundNetworkIp(Vim25Api.IscsiPortInfo[] iScsiPortInfo)
        {
            var localIPAddresses = IpHelper.GetLocalIpAddresses(false);
            foreach (var portInfo in iScsiPortInfo)
            {
                Vim25Api.HostIpConfig ipConfig = portInfo.vnic.spec.ip;
                foreach (var localIpAddress in localIPAddresses)
                {
                    var iScscInterfaceIpAddress = IPAddress.Parse(ipConfig.ipAddress);
                    var iScscInterfaceIpAddressMask = IPAddress.Parse(ipConfig.subnetMask);

                    if (IpHelper.IsInSameSubnet(localIpAddress, iScscInterfaceIpAddress, iScscInterfaceIpAddressMask))
                        return localIpAddress;
                }
            }

            return LocalIPAddress();
        }

        /// <summary>
        /// Allowed only before any merge has started; after that it throws. It clears the restore
        /// stream on each disk's differencing stream so that a new attempt can attach fresh ones
        /// through AttachRestoredStream. Disks without a differencing stream are skipped.
        /// </summary>
        public void CleanupRestoreStreamsForRetry()
        {
            if (mergeStarted)
            {
                throw new Exception();
            }

            if (connections == null)
            {
                throw new NullReferenceException("connections");
            }

            foreach (var conn in connections)
            {
                conn.differencingStream?.ClearRestoreStream();
            }
        }

        /// <summary>
        /// key is the VirtualDisk key from the backed-up config, stored as diskKey when Start
        /// opened the disk. An unknown key throws ALTERR_INSTANTBOOT_VMW_043; otherwise the stream
        /// is handed to that disk's differencing stream.
        /// </summary>
        public void AttachRestoredStream(int key, Stream stream)
        {
            L(nameof(AttachRestoredStream), "finding connection for disk key: {0}", key);
            var conn = connections.FirstOrDefault(x => x.diskKey == key);
            if (conn == null)
            {
                L(nameof(AttachRestoredStream), "could not find disk connection with matching ID");
                throw new Exception("ALTERR_INSTANTBOOT_VMW_043");
            }

            conn.differencingStream.SetRestoreStream(stream, false, true);
        }

        /// <summary>
        /// Marks the run non-retryable before calling Merge, so even a failing Merge leaves
        /// IsRetryable false. It returns that disk's differencing stream itself. An unknown key
        /// throws ALTERR_INSTANTBOOT_VMW_044.
        /// </summary>
        public Stream StartMerge(int key)
        {
            L(nameof(StartMerge), "finding connection for disk key: {0}", key);
            var conn = connections.FirstOrDefault(x => x.diskKey == key);
            if (conn == null)
            {
                L(nameof(StartMerge), "could not find disk connection with matching ID");
                throw new Exception("ALTERR_INSTANTBOOT_VMW_044");
            }

            L(nameof(StartMerge), "starting merge");
            mergeStarted = true;
            conn.differencingStream.Merge();
            L(nameof(StartMerge), "merge started");

            return conn.differencingStream;
        }

        /// <summary>
        /// Reads the power state over and over until it reports poweredOff. keepAlive runs at most
        /// once per 30 seconds, first after 30 seconds have passed, and its exceptions are
        /// swallowed so they do not end the wait. Any power-state error ends the wait with
        /// ALTERR_INSTANTBOOT_VMW_045 wrapping the cause.
        /// </summary>
        public void WaitUntilPoweredOff(Action keepAlive = null)
        {
            try
            {
                var now = DateTime.UtcNow;
                var interval = TimeSpan.FromSeconds(30);
                while (GetVmPowerState() != Vim25Api.VirtualMachinePowerState.poweredOff)
                {
                    var newNow = DateTime.UtcNow;
                    // Before 30 seconds have elapsed since the last keepAlive, the loop simply
                    // reads the power state again.
                    if (newNow - now < interval)
                        continue;

                    now = newNow;

                    try
                    {
                        keepAlive?.Invoke();
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                L(nameof(WaitUntilPoweredOff), ex, "an error occurred while waiting for the vm to be powered off");
                throw new Exception("ALTERR_INSTANTBOOT_VMW_045", ex);
            }
        }

        /// <summary>
        /// Asks the guest OS to shut down, then waits for power-off, returning true. It also
        /// returns true when vSphere answers with an InvalidPowerStateFault whose existingState is
        /// poweredOff; any other SOAP fault returns false. Errors from the wait are not
        /// SoapExceptions, so they propagate to the caller instead.
        /// </summary>
        public bool ShutdownVm()
        {
            try
            {
                // The vSphere lock is held only for the shutdown request, so the keepalive
                // timer and other vSphere calls here can run during the wait for power-off.
                lock ( vsphereSync )
                    vsphereSession.VimService.ShutdownGuest( RestoreVirtualMachineMor );

                L("ShutdownVirtualMachine", "Waiting for vm shutdown");

                WaitUntilPoweredOff();

                L("ShutdownVirtualMachine", "VM Shutdown successful");

                return true;
            }
            catch (SoapException se)
            {
                // The first child of the fault detail names the fault type. The detail XML is
                // parsed again to read its existingState element.
                if (se.Detail.FirstChild.Name == "InvalidPowerStateFault")
                {
                    var xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(se.Detail.InnerXml);
                    if (xmlDoc.GetElementsByTagName("existingState")[0].InnerXml == "poweredOff")
                    {
                        L("ShutdownVirtualMachine","VM already powered off");
                        return true;
                    }
                }

                L("ShutdownVirtualMachine","VM shutdown failed", se);
                return false;
            }
        }

        /// <summary>
        /// Tears down in an order where each step still has what it needs: power off and delete the
        /// VM, remove the host's static target and rescan, stop the iSCSI server, then dispose the
        /// disk connections. After that it stops the keepalive timer, deletes the temporary folder
        /// holding the diff files, and ends the vSphere session last because earlier steps use it.
        /// The VM, target and server steps catch and log their errors so later steps still run.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                L(nameof(Dispose), "already disposed");
                return;
            }

            try
            {
                // RestoreVirtualMachineMor is set only after the VM was created, so a Start that
                // failed earlier skips both VM steps.
                if ( RestoreVirtualMachineMor != null )
                {
                    L(nameof(Dispose), "powering off vm");
                    PowerOffVm( RestoreVirtualMachineMor );
                }
                else
                    L(nameof(Dispose), "not powering off vm");
            }
            catch ( Exception ex )
            {
                L(nameof(Dispose), ex, "An error occurred while powering off VM. The vm might already be powered off");
            }

            try
            {
                if ( RestoreVirtualMachineMor != null )
                {
                    L(nameof(Dispose), "deleting vm");
                    DeleteVM( RestoreVirtualMachineMor );
                }
                else
                    L(nameof(Dispose), "not deleting vm");
            }
            catch ( Exception ex )
            {
                L(nameof(Dispose), ex, "An error occurred while deleting VM. The vm might already be powered off");
            }

            try
            {
                RemoveTargetAndRescanHBA( nameof(Dispose) );
            }
            catch ( Exception ex )
            {
                L(nameof(Dispose), ex, "An error occurred while removing iscsi configuration");
            }

            // The server is stopped before the connections below are disposed, so the images it
            // serves are released after it stops.
            if ( iscsiServer != null )
            {
                L(nameof(Dispose), "stopping iscsi server");
                try
                {
                    iscsiServer.Stop();
                }
                catch ( Exception ex )
                {
                    L(nameof(Dispose), ex, "an error occurred while stopping the iscsi server");
                }
            }
            else
                L(nameof(Dispose), "not stopping iscsi server");

            L(nameof(Dispose), "disposing of disk connections");
            // Entries are disposed but stay in the list.
            for ( int i = 0; i < connections.Count; i++ )
            {
                L(nameof(Dispose), "disposing of disk {0} of {1}", i+1, connections.Count);
                connections[i].Dispose();
            }

            L(nameof(Dispose), "stopping vsphere keepalive timer");
            // Taking the lock waits out any keepalive tick in progress. Change(-1, -1) stops
            // further ticks before the timer is disposed. The timer is null when Start failed
            // before creating it.
            lock ( vsphereSync )
            {
                if ( vsphereKeepaliveTimer != null )
                {
                    vsphereKeepaliveTimer.Change( -1, -1 );
                    vsphereKeepaliveTimer.Dispose();
                }
            }

            L(nameof(Dispose), "deleting temp folder");
            // Runs after the connections, whose differencing streams write into this folder, have
            // been disposed.
            tempFolder.Dispose();

            if ( vsphereSession != null )
            {
                L(nameof(Dispose), "stopping vsphere session");
                vsphereSession.Dispose();
            }
            else
                L(nameof(Dispose), "not stopping vsphere session");

            L(nameof(Dispose), "disposed");
            disposed = true;
        }

        /// <summary>
        /// True until StartMerge runs; the same flag makes CleanupRestoreStreamsForRetry throw.
        /// </summary>
        public bool IsRetryable()
        {
            return !mergeStarted;
        }

        /// <summary>
        /// Timer callback that calls CurrentTime under the vSphere lock so the session sees regular
        /// traffic. It does nothing when VimService is null. Every error is swallowed, because an
        /// exception escaping a thread-pool timer callback would be unhandled.
        /// </summary>
        private void KeepSessionAlive(object x)
        {
            try
            {
                lock ( vsphereSync )
                {
                    if ( vsphereSession.VimService == null )
                        return;

                    try
                    {
                        vsphereSession.VimService.CurrentTime( vsphereSession.ServiceInstanceMor );
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
