using System;
using System.Linq;
using Vim25Api;

namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// This data object represents the folder object in vSphere.
    /// It allows the client to create new virtual machines and
    /// sub-folders.
    /// </summary>
    public class Folder : ManagedEntity
    {
        #region Members
        /// <summary>
        /// Each cache stays null until its getter first runs; after that the cached value is
        /// returned without another server call, until a setter replaces it.
        /// </summary>
        private ManagedEntity[] _childEntity;
        private string[] _childType;
        #endregion

        #region Properties
        public ManagedEntity[] childEntity
        {
            get
            {
                // When the server returns no child list, nothing is cached, so every later read
                // asks the server again.
                if (_childEntity == null)
                {
                    var childEntities = this.GetProperty<ManagedObjectReference[]>("childEntity");
                    if (childEntities != null)
                        _childEntity = childEntities.Select(x => ManagedObject.Construct<ManagedEntity>(x, session)).ToArray();
                }

                return _childEntity;
            }
            set => _childEntity = value;
        }

        public string[] childType
        {
            get
            {
                // A null result is not cached, so each read repeats the server call until a
                // non-null value arrives.
                if (this._childType == null)
                    this._childType = this.GetProperty<string[]>("childType");
                return this._childType;
            }
            set => this._childType = value;
        }
        #endregion

        /// <summary>
        /// Creates a new folder as a child of this one and with the specified name.
        /// </summary>
        /// <param name="name">The new folder's name</param>
        /// <returns></returns>
        public Folder CreateFolder(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));

            // slashes must be escaped with %2f, backslashes with %5c and percent signs with %25
            name = name.Replace("%", "%25").Replace("\\", "%5c").Replace("/", "%2f");

            // The returned wrapper has a Folder type check, so a reference of any other type from
            // the server throws InvalidCastException.
            return ManagedObject.Construct<Folder>(
                session.Invoke(x => x.CreateFolder(mor, name)),
                session);
        }

        /// <summary>
        /// Returns as soon as the server accepts the request; the caller waits on the task. host is
        /// not checked and may be null.
        /// </summary>
        public Task CreateVM_Task(VirtualMachineConfigSpec config, ResourcePool pool, HostSystem host)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (pool == null) throw new ArgumentNullException(nameof(pool));

            return ManagedObject.Construct<Task>(
                    session.Invoke(x => x.CreateVM_Task(mor, config, pool, host)), session);
        }
        /// <summary>
        /// Blocks until the creation task finishes and wraps the task result as the new
        /// VirtualMachine.
        /// </summary>
        public VirtualMachine CreateVM(VirtualMachineConfigSpec config, ResourcePool pool, HostSystem host)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (pool == null) throw new ArgumentNullException(nameof(pool));

            return ManagedObject.Construct<VirtualMachine>(
                ManagedObject.Construct<Task>(
                    session.Invoke(x => x.CreateVM_Task(mor, config, pool, host)), session)
                    .WaitAndGetResult<ManagedObjectReference>(), session);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="mor">The <see cref="ManagedObjectReference"/>.</param>
        /// <param name="session">The session.</param>
        /// <exception cref="System.InvalidCastException">Folder</exception>
        public Folder(ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // StoragePod is accepted as well, so a storage pod can be handled as a Folder.
            switch(mor.type)
            {
                case "Folder":
                case "StoragePod":
                    break;
                default:
                    throw new InvalidCastException(nameof(Folder));
            }
        }


    }
}
