/*
 * Wraps a network-type inventory entity, adding lazily loaded host, summary and virtual machine
 * lists to ManagedEntity. Reference arrays are turned into HostSystem and VirtualMachine wrappers
 * on the same session and cached after the first non-null read.
 */
using System;
using System.Linq;
using Vim25Api;

namespace Lannoto.Providers.Vmware.vSphere
{
    public class Network : ManagedEntity
    {
        #region Members
        private HostSystem[] _host;
        /// <summary>
        /// This name cache is separate from ManagedEntity's: the name property here hides the base
        /// one, so code holding the object as a ManagedEntity reads and sets the base field
        /// instead.
        /// </summary>
        private string _name;
        private NetworkSummary _summary;
        private VirtualMachine[] _vm;
        #endregion

        #region Properties
        public HostSystem[] host
        {
            get
            {
                if (_host == null)
                {
                    var hosts = this.GetProperty<ManagedObjectReference[]>("host");
                    if (hosts != null)
                        this._host = hosts.Select(x => ManagedObject.Construct<HostSystem>(x, session)).ToArray();
                }
                return _host;
            }
            set => _host = value;
        }

        public string name
        {
            get
            {
                if (this._name == null)
                {
                    var x = this.GetProperty<string>("name");
                    if (x == null) throw new Exception("could not retrieve name");
                    this._name = x;
                }

                return _name;
            }
            set => _name = value;
        }

        public NetworkSummary summary
        {
            get
            {
                if (this._summary == null)
                {
                    var x = this.GetProperty<NetworkSummary>("summary");
                    // A missing summary throws rather than caching null.
                    if (x == null) throw new Exception("could not retrieve network summary");
                    this._summary = x;
                }

                return this._summary;

            }
            set => _summary = value;
        }

        public VirtualMachine[] vm
        {
            get
            {
                if (_vm == null)
                {
                    var vms = this.GetProperty<ManagedObjectReference[]>("vm");
                    if (vms != null)
                        this._vm = vms.Select(x => ManagedObject.Construct<VirtualMachine>(x, session)).ToArray();
                }
                return _vm;
            }
            set => _vm = value;
        }
        #endregion
        public Network(ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Accepts the plain network type plus distributed port groups and opaque networks, all
            // of which ManagedEntity's constructor also allows.
            switch (mor.type)
            {
                case "Network":
                case "DistributedVirtualPortgroup":
                case "OpaqueNetwork":
                    break;
                default:
                    throw new InvalidCastException("Network");
            }
        }
    }
}
