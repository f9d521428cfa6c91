/*
 * Wraps a managed object that can carry custom fields, exposing the field definitions and values
 * as lazily fetched, cached properties. Neither getter checks for null, so a null result is
 * returned and fetched again on the next read. The constructor accepts only the type names listed
 * in its switch and rejects every other reference.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
  using Vim25Api = Vim25Api;

  public class ExtensibleManagedObject : ManagedObject
  {
    #region Property
    private Vim25Api.CustomFieldDef[] _availableField = null;
    public Vim25Api.CustomFieldDef[] availableField
    {
      get
      {
        if(_availableField == null)
        {
          // Uses the same backing-field cache as the other wrappers: fetched while null, replaced
          // by the setter.
          _availableField = (Vim25Api.CustomFieldDef[])
            this.GetProperty<Vim25Api.CustomFieldDef[]>("availableField");
        }
        return _availableField;
      }
      set { this._availableField = value; }
    }
    private Vim25Api.CustomFieldValue[] _value = null;
    public Vim25Api.CustomFieldValue[] value
    {
      get
      {
        if(_value == null)
        {
          _value = (Vim25Api.CustomFieldValue[])this.GetProperty<Vim25Api.CustomFieldValue[]>("value");
        }
        return _value;
      }
      set { this._value = value; }
    }
    #endregion

    #region Constructor
    public ExtensibleManagedObject(Vim25Api.ManagedObjectReference mor, VmwareSession session)
        : base(mor, session)
    {
      // A whitelist of type names. It includes every concrete wrapper type built on this class,
      // such as Datastore, Folder and VirtualMachine, as well as abstract names like
      // ManagedEntity.
      switch (mor.type)
      {
        case "ExtensibleManagedObject":
        case "Alarm":
        case "ClusterEVCManager":
        case "HostNetworkSystem":
        case "HostServiceSystem":
        case "HostStorageSystem":
        case "HostVMotionSystem":
        case "HostCpuSchedulerSystem":
        case "ClusterComputeResource":
        case "VirtualMachineSnapshot":
        case "HostFirewallSystem":
        case "HostGraphicsManager":
        case "HostMemorySystem":
        case "HostPciPassthruSystem":
        case "HostVirtualNicManager":
        case "ManagedEntity":
        case "OpaqueNetwork":
        case "ScheduledTask":
        case "ComputeResource":
        case "Datacenter":
        case "StoragePod":
        case "HostSystem":
        case "VirtualApp":
        case "Datastore":
        case "DistributedVirtualSwitch":
        case "VmwareDistributedVirtualSwitch":
        case "Folder":
        case "Network":
        case "DistributedVirtualPortgroup":
        case "ResourcePool":
        case "VirtualMachine":
        case "Task":
          break;
        default:
          // Any type not listed, such as a new server-side type, fails here even if a subclass
          // constructor would accept it.
          throw new System.InvalidCastException("ExtensibleManagedObject");
      }
    }
    #endregion
  } // class ExtensibleManagedObject
} // namespace Lannoto.Providers.Vmware.vSphere
