/*
 * Represents a host in the vSphere inventory, adding lazily loaded host properties and
 * maintenance-mode and reboot operations to ManagedEntity. Each property reads its value through
 * GetProperty on first access and keeps it in a backing field; a null field means not loaded, so a
 * null result is fetched again on the next read, and some properties throw instead of returning
 * null. Array properties turn the returned references into wrapper objects with
 * ManagedObject.Construct on the same session. Each operation has a _Task form that returns the
 * vSphere Task wrapper and a plain form that calls Wait on that task.
 */
using System;
using System.Linq;
using Vim25Api;

namespace Lannoto.Providers.Vmware.vSphere
{
    public class HostSystem : ManagedEntity
    {
        #region Members
        /// <summary>
        /// Backing caches for the properties below; null means not yet read, and a setter can
        /// preload a value or put back null to force a new read.
        /// </summary>
        private HostCapability _capability;
        private HostConfigInfo _config;
        private HostConfigManager _configManager;
        private Datastore[] _datastore;
        private HostDatastoreBrowser _datastoreBrowser;
        private HostHardwareInfo _hardware;
        private HostLicensableResourceInfo _licensableResource;
        private Network[] _network;
        private HostRuntimeInfo _runtime;
        private HostListSummary _summary;
        private HostSystemResourceInfo _systemResources;
        private VirtualMachine[] _vm;
        #endregion

        #region Properties
        public HostCapability capability
        {
            get
            {
                if (this._capability == null)
                    this._capability = this.GetProperty<HostCapability>("capability");
                return this._capability;
            }
            set => this._capability = value;
        }

        public HostConfigInfo config
        {
            get
            {
                if (this._config == null)
                    this._config = this.GetProperty<HostConfigInfo>("config");
                return this._config;
            }
            set => this._config = value;
        }

        public HostConfigManager configManager
        {
            get
            {
                if (this._configManager == null)
                {
                    var x = this.GetProperty<HostConfigManager>("configManager");
                    // configManager, datastoreBrowser, licensableResource, runtime and summary
                    // throw a plain Exception when GetProperty yields null, rather than returning
                    // null like capability, config or hardware.
                    if (x == null) throw new Exception("could not get configManager");
                    this._configManager = x;
                }
                return this._configManager;
            }
            set => this._configManager = value;
        }

        public Datastore[] datastore
        {
            get
            {
                if (_datastore == null)
                {
                    var dss = this.GetProperty<ManagedObjectReference[]>("datastore");
                    // A missing datastore list leaves _datastore null, so the getter returns null
                    // and asks again on the next read; an empty array is cached as an empty
                    // result.
                    _datastore = dss?.Select(x => ManagedObject.Construct<Datastore>(x, session)).ToArray();
                }
                return _datastore;
            }
            set => _datastore = value;
        }

        public HostDatastoreBrowser datastoreBrowser
        {
            get
            {
                if (_datastoreBrowser == null)
                {
                    // The property comes back as a reference, which is wrapped as a
                    // HostDatastoreBrowser on this session and then cached.
                    var mor = this.GetProperty<ManagedObjectReference>("datastoreBrowser");
                    if (mor == null) throw new Exception("could not get datastoreBrowser");

                    _datastoreBrowser = ManagedObject.Construct<HostDatastoreBrowser>(mor, session);
                }
                return _datastoreBrowser;
            }
            set => _datastoreBrowser = value;
        }

        public HostHardwareInfo hardware
        {
            get
            {
                if (this._hardware == null)
                    this._hardware = this.GetProperty<HostHardwareInfo>("hardware");
                return this._hardware;
            }
            set => this._hardware = value;
        }

        public HostLicensableResourceInfo licensableResource
        {
            get
            {
                if (this._licensableResource == null)
                {
                    var x = this.GetProperty<HostLicensableResourceInfo>("licensableResource");
                    if (x == null) throw new Exception("could not get licensableResource");
                    this._licensableResource = x;
                }
                return this._licensableResource;
            }
            set => this._licensableResource = value;
        }

        public Network[] network
        {
            get
            {
                if (_network == null)
                {
                    var dss = this.GetProperty<ManagedObjectReference[]>("network");
                    // Same pattern as datastore: each reference is wrapped as a Network, whose
                    // constructor accepts Network, DistributedVirtualPortgroup and OpaqueNetwork
                    // types and throws for anything else.
                    _network = dss?.Select(x => ManagedObject.Construct<Network>(x, session)).ToArray();
                }
                return _network;
            }
            set => _network = value;
        }

        public HostRuntimeInfo runtime
        {
            get
            {
                if (_runtime == null)
                {
                    var x = this.GetProperty<HostRuntimeInfo>("runtime");
                    if (x == null) throw new Exception("could not get runtime");
                    this._runtime = x;
                }
                return _runtime;
            }
            set => _runtime = value;
        }

        public HostListSummary summary
        {
            get
            {
                if (_summary == null)
                {
                    var x = this.GetProperty<HostListSummary>("summary");
                    if (x == null) throw new Exception("could not get summary");
                    this._summary = x;
                }
                return _summary;
            }
            set => _summary = value;
        }

        public HostSystemResourceInfo systemResources
        {
            get
            {
                // systemResources, like capability, config and hardware, may come back null; a
                // null result is not cached, so each read retries GetProperty.
                if (this._systemResources == null)
                    this._systemResources = this.GetProperty<HostSystemResourceInfo>("systemResources");
                return this._systemResources;
            }
            set => this._systemResources = value;
        }

        public VirtualMachine[] vm
        {
            get
            {
                if (_vm == null)
                {
                    var dss = this.GetProperty<ManagedObjectReference[]>("vm");
                    // Each reference becomes a VirtualMachine wrapper; the array is built once, so
                    // virtual machines added to the host later are not seen until the field is
                    // reset through the setter.
                    _vm = dss?.Select(x => ManagedObject.Construct<VirtualMachine>(x, session)).ToArray();
                }
                return _vm;
            }
            set => _vm = value;
        }
        #endregion
        /// <summary>
        /// Passes timeout, evacuate and maintenanceSpec straight to EnterMaintenanceMode_Task and
        /// wraps the returned reference as a Task on this session.
        /// </summary>
        public Task EnterMaintenanceMode_Task(int timeout, bool evacuate, HostMaintenanceSpec maintenanceSpec)
        {
            return
                ManagedObject.Construct<Task>(
                    session.Invoke(x => x.EnterMaintenanceMode_Task(this, timeout, evacuate, maintenanceSpec)), session);
        }
        /// <summary>
        /// Same call as the three-argument form with evacuate fixed to false.
        /// </summary>
        public Task EnterMaintenanceMode_Task(int timeout, HostMaintenanceSpec maintenanceSpec)
        {
            return
                ManagedObject.Construct<Task>(
                    session.Invoke(x => x.EnterMaintenanceMode_Task(this, timeout, false, maintenanceSpec)), session);
        }
        /// <summary>
        /// Blocking form: starts the maintenance task, calls Wait on it and returns nothing.
        /// </summary>
        public void EnterMaintenanceMode(int timeout, bool evacuate, HostMaintenanceSpec maintenanceSpec)
        {
            EnterMaintenanceMode_Task(timeout, evacuate, maintenanceSpec).Wait();
        }
        public void EnterMaintenanceMode(int timeout, HostMaintenanceSpec maintenanceSpec)
        {
            EnterMaintenanceMode_Task(timeout, maintenanceSpec).Wait();
        }

        /// <summary>
        /// Wraps the ExitMaintenanceMode_Task result; ExitMaintenanceMode below calls Wait on it.
        /// </summary>
        public Task ExitMaintenanceMode_Task(int timeout)
        {
            return
                ManagedObject.Construct<Task>(
                    session.Invoke(x => x.ExitMaintenanceMode_Task(this, timeout)), session);
        }
        public void ExitMaintenanceMode(int timeout)
        {
            ExitMaintenanceMode_Task(timeout).Wait();
        }
        /// <summary>
        /// Issues RebootHost_Task with the force flag; Reboot calls Wait on the returned Task.
        /// </summary>
        public Task Reboot_Task(bool force)
        {
            return
                ManagedObject.Construct<Task>(
                    session.Invoke(x => x.RebootHost_Task(this, force)), session);
        }
        public void Reboot(bool force)
        {
            Reboot_Task(force).Wait();
        }
        public HostSystem(ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Only the exact type string "HostSystem" is accepted; ManagedEntity's constructor has
            // already checked its broader type list before this runs.
            if (mor.type != "HostSystem")
                throw new InvalidCastException("HostSystem");
        }

    }
}
