/*
 * Wraps a vSphere virtual machine, exposing its properties and operations on the same session.
 * Most properties are fetched lazily through GetProperty and kept in private fields, and
 * references are turned into wrappers with ManagedObject.Construct. Operations come in pairs: a
 * *_Task method starts the server task and returns a Task, and the plain method calls Wait on it
 * to block until success or a thrown error. Setters overwrite the cached values, and the cache is
 * never refreshed automatically after an operation changes the machine.
 */
using Vim25Api;
using System;

namespace Lannoto.Providers.Vmware.vSphere
{
  public class VirtualMachine : ManagedEntity
  {
    public VirtualMachine(ManagedObjectReference mor, VmwareSession session)
      : base(mor, session)
    {
      if (mor.type != "VirtualMachine")
      {
        throw new InvalidCastException("VirtualMachine");
      }
    }

    /// <summary>
    /// Not cached. It reads the nested path config.hardware.device directly instead of going
    /// through the cached config.
    /// </summary>
    public VirtualDevice[] Devices
    {
      get
      {
        return GetProperty<VirtualDevice[]>("config.hardware.device");
      }
    }

    public Task CreateSnapshot_Task(String name, String description, Boolean memory, Boolean quiesce)
    {
      // Checked before any server call, so a null name never reaches vSphere.
      if (name == null)
      {
        throw new ArgumentNullException("name");
      }

      ManagedObjectReference val = session.Invoke(s => s.CreateSnapshot_Task(mor, name, description, memory, quiesce));
      return ManagedObject.Construct<Task>(val, session);
    }

    public VirtualMachineSnapshot CreateSnapshot(String name, String description, Boolean memory, Boolean quiesce)
    {
      // Waits for the task and takes its info.result as a reference, then wraps that reference as
      // the new snapshot.
      ManagedObjectReference result = CreateSnapshot_Task(name, description, memory, quiesce).WaitAndGetResult<ManagedObjectReference>();
      return ManagedObject.Construct<VirtualMachineSnapshot>(result, session);
    }

    public VirtualMachineCapability capability
    {
      get
      {
        // A null server result is not stored as a value, so it is requested again on the next
        // read.
        if (_capability == null)
        {
          _capability = GetProperty<VirtualMachineCapability>("capability");
        }
        return _capability;
      }
      set { _capability = value; }
    }

    public VirtualMachineConfigInfo config
    {
      get
      {
        if (_config == null)
        {
          _config = GetProperty<VirtualMachineConfigInfo>("config");
        }
        return _config;
      }
      set { _config = value; }
    }

    public Datastore[] datastore
    {
      get
      {
        if (_datastore == null)
        {
          var val = GetProperty<ManagedObjectReference[]>("datastore");
          // A null list is returned without caching, so the next read asks the server again.
          if (val == null)
          {
            return null;
          }
          var arr = new Datastore[val.Length];
          // The loop fills the array from the end, but each index maps to the same server index,
          // so the order is kept.
          for (var i = arr.Length - 1; i >= 0; --i)
          {
            arr[i] = ManagedObject.Construct<Datastore>(val[i], session);
          }
          _datastore = arr;
        }
        return _datastore;
      }
      set { _datastore = value; }
    }

    public GuestInfo guest
    {
      get
      {
        if (_guest == null)
        {
          _guest = GetProperty<GuestInfo>("guest");
        }
        return _guest;
      }
      set { _guest = value; }
    }

    public ManagedEntityStatus? guestHeartbeatStatus
    {
      get
      {
        // The field is nullable so that null can mean "not fetched" for this enum value type. Once
        // a value is read, it stays cached.
        if ((_guestHeartbeatStatus == null))
        {
          _guestHeartbeatStatus = GetProperty<ManagedEntityStatus>("guestHeartbeatStatus");
        }
        return _guestHeartbeatStatus;
      }
      set { _guestHeartbeatStatus = value; }
    }

    public VirtualMachineFileLayoutEx layoutEx
    {
      get
      {
        if (_layoutEx == null)
        {
					// The version is checked only when the cache is empty, so a value assigned
					// through the setter is returned even on an older session.
					if (!session.CheckVersion("4.0"))
					{
						throw new NotSupportedException();
					}

          _layoutEx = GetProperty<VirtualMachineFileLayoutEx>("layoutEx");
        }
        return _layoutEx;
      }
      set { _layoutEx = value;}
    }

    /// <summary>
    /// Asks the server to refresh storage data but leaves the cached _storage and _layoutEx as they
    /// are. Set them to null to see the new values.
    /// </summary>
    public void RefreshStorageInfo()
    {
      session.Invoke(s =>
      {
        s.RefreshStorageInfo(mor);
      });
    }

    public VirtualMachineSnapshot[] rootSnapshot
    {
      get
      {
        if (_rootSnapshot == null)
        {
					// This property needs API version 4.1, while layoutEx and storage need 4.0.
					if (!session.CheckVersion("4.1"))
					{
						throw new NotSupportedException();
					}
          var arr = GetProperty<ManagedObjectReference[]>("rootSnapshot");
          if (arr == null)
          {
            return null;
          }
          var arr2 = new VirtualMachineSnapshot[arr.Length];
          for (var i = arr2.Length - 1; i >= 0; --i)
          {
            // Each root reference is wrapped as a VirtualMachineSnapshot, and the array keeps the
            // server's order.
            arr2[i] = ManagedObject.Construct<VirtualMachineSnapshot>(arr[i], session);
          }
          _rootSnapshot = arr2;
        }
        return _rootSnapshot;
      }
      set { _rootSnapshot = value; }
    }

    public VirtualMachineSummary summary
    {
      get
      {
        if (_summary == null)
        {
          _summary = GetProperty<VirtualMachineSummary>("summary");
        }
        return _summary;
      }
      set { _summary = value;}
    }

    public VirtualMachineStorageInfo storage
    {
      get
      {
        if (_storage == null)
        {
					if (!session.CheckVersion("4.0"))
					{
						throw new NotSupportedException();
					}
          _storage = GetProperty<VirtualMachineStorageInfo>("storage");
        }
        return _storage;
      }
      set { _storage = value;}
    }

    public VirtualMachineSnapshotInfo snapshot
    {
      get
      {
        if (_snapshot == null)
        {
          _snapshot = GetProperty<VirtualMachineSnapshotInfo>("snapshot");
        }
        return _snapshot;
      }
      set { _snapshot = value;}
    }

    public VirtualMachineRuntimeInfo runtime
    {
      get
      {
        if (_runtime == null)
        {
          _runtime = GetProperty<VirtualMachineRuntimeInfo>("runtime");
        }
        return _runtime;
      }
      set { _runtime = value;}
    }

    public Network[] network
    {
      get
      {
        if (_network == null)
        {
          ManagedObjectReference[] val = GetProperty<ManagedObjectReference[]>("network");
          if (val == null)
          {
            return null;
          }
          var arr = new Network[val.Length];
          for (var i = arr.Length - 1; i >= 0; --i)
          {
            arr[i] = ManagedObject.Construct<Network>(val[i], session);
          }
          _network = arr;
        }
        return _network;
      }
      set { _network = value; }
    }

    public ResourceConfigSpec resourceConfig
    {
      get
      {
        if (_resourceConfig == null)
        {
          _resourceConfig = GetProperty<ResourceConfigSpec>("resourceConfig");
        }
        return _resourceConfig;
      }
      set { _resourceConfig = value; }
    }

    public ResourcePool resourcePool
    {
      get
      {
        if (_resourcePool == null)
        {
          var val = GetProperty<ManagedObjectReference>("resourcePool");
          // When the server returns null, null is stored. A null field counts as "not fetched", so
          // the next read queries again.
          _resourcePool = val == null ? null : ManagedObject.Construct<ResourcePool>(val, session);
        }
        return _resourcePool;
      }
      set { _resourcePool = value; }
    }

    public Task PowerOff_Task()
    {
      // Returns right away with the server task. PowerOff calls Wait on it.
      return ManagedObject.Construct<Task>(session.Invoke(s => s.PowerOffVM_Task(mor)), session);
    }

    public void PowerOff()
    {
      PowerOff_Task().Wait();
    }

    public Task PowerOn_Task(HostSystem host)
    {
      // host must be non-null because its mor is read when the call runs.
      return ManagedObject.Construct<Task>(session.Invoke(s => s.PowerOnVM_Task(mor, host.mor)), session);
    }

    public void PowerOn(HostSystem host)
    {
      PowerOn_Task(host).Wait();
    }

    public ManagedEntity parentVApp
    {
      get
      {
        if (_parentVApp == null)
        {
          var val = GetProperty<ManagedObjectReference>("parentVApp");
          _parentVApp = val == null ? null : ManagedObject.Construct<ManagedEntity>(val, session);
        }
        return _parentVApp;
      }
      set { _parentVApp = value; }
    }

    /// <summary>
    /// Not cached, and it throws when the server has no environment browser, so the null branch on
    /// the return line is never taken.
    /// </summary>
    public EnvironmentBrowser environmentBrowser
    {
      get
      {
        var val = GetProperty<ManagedObjectReference>("environmentBrowser");

        if (val == null)
        {
          throw new Exception("environmentBrowser not found");
        }
        return val == null ? null : ManagedObject.Construct<EnvironmentBrowser>(val, session);
      }
    }

    public Task ReconfigVM_Task(VirtualMachineConfigSpec spec)
    {
      // Checked before the server call, so a null spec fails locally.
      if (spec == null)
      {
        throw new ArgumentNullException("spec");
      }
      return ManagedObject.Construct<Task>(session.Invoke(x => x.ReconfigVM_Task(mor, spec)), session);
    }

    public void ReconfigVM(VirtualMachineConfigSpec spec)
    {
      ReconfigVM_Task(spec).Wait();
    }

    /// <summary>
    /// consolidate is passed to the server call unchanged.
    /// </summary>
    public Task RemoveAllSnapshots_Task(bool consolidate)
    {
			return ManagedObject.Construct<Task>(session.Invoke(x => x.RemoveAllSnapshots_Task(mor, consolidate)), session);
    }

    public void RemoveAllSnapshots(bool consolidate)
    {
      RemoveAllSnapshots_Task(consolidate).Wait();
    }

    /// <summary>
    /// Same as the overload that takes a bool, with consolidate always false.
    /// </summary>
    public Task RemoveAllSnapshots_Task()
    {
			return ManagedObject.Construct<Task>(session.Invoke(x => x.RemoveAllSnapshots_Task(mor, false)), session);
    }

    public void RemoveAllSnapshots()
    {
      RemoveAllSnapshots_Task().Wait();
    }

    /// <summary>
    /// Cache fields for the lazy properties. Null means not yet fetched or cleared through the
    /// setter.
    /// </summary>
    private VirtualMachineCapability _capability;
    private VirtualMachineConfigInfo _config;
    private Datastore[] _datastore;
    private GuestInfo _guest;
    private ManagedEntityStatus? _guestHeartbeatStatus;
    private VirtualMachineFileLayoutEx _layoutEx;
    private VirtualMachineSnapshot[] _rootSnapshot;
    private VirtualMachineSummary _summary;
    private VirtualMachineStorageInfo _storage;
    private VirtualMachineSnapshotInfo _snapshot;
    private VirtualMachineRuntimeInfo _runtime;
    private Network[] _network;
    private ResourceConfigSpec _resourceConfig;
    private ResourcePool _resourcePool;
    private ManagedEntity _parentVApp;
  }
}
