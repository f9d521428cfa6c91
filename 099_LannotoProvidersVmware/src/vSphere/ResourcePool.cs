/*
 * Wraps a vSphere resource pool reference, which may also be a virtual app, and exposes its server
 * properties through getters that query GetProperty on demand. Most getters query the server only
 * while their backing field is null, store the result, and return the stored value on later reads.
 * Setters replace that stored value, and setting null makes the next read query again. config,
 * runtime, summary and owner throw when the server returns nothing, while the array getters return
 * null and retry on the next read. References are turned into wrappers with
 * ManagedObject.Construct on the same session.
 */
using System;
using System.Linq;
using Vim25Api;

namespace Lannoto.Providers.Vmware.vSphere
{
  public class ResourcePool : ManagedEntity
  {
    public ResourcePool(ManagedObjectReference mor, VmwareSession session)
      : base(mor, session)
    {
      // "VirtualApp" is accepted here because VirtualApp derives from this class and runs this
      // constructor first.
      switch (mor.type)
      {
        case "ResourcePool":
        case "VirtualApp":
          return;
        default:
          throw new InvalidCastException("ResourcePool");
      }
    }

    public ResourceConfigSpec[] childConfiguration
    {
      get
      {
        // A null result from the server is not told apart from "not fetched yet", so it is
        // requested again on every read.
        if (_childConfiguration == null)
        {
          _childConfiguration = this.GetProperty<ResourceConfigSpec[]>("childConfiguration");
        }
        return _childConfiguration;
      }
      set { _childConfiguration = value; }
    }

    public ResourceConfigSpec config
    {
      get
      {
        // Unlike childConfiguration, a missing config is an error rather than a null result, so
        // nothing is stored and the next read tries again.
        if (_config == null)
        {
          ResourceConfigSpec config = this.GetProperty<ResourceConfigSpec>("config");
          if (config == null)
          {
            throw new Exception("could not retrieve config");
          }
          _config = config;
        }
        return _config;
      }
      set { _config = value; }
    }

    public ResourcePoolRuntimeInfo runtime
    {
      get
      {
        if (_runtime == null)
        {
          ResourcePoolRuntimeInfo runtime = this.GetProperty<ResourcePoolRuntimeInfo>("runtime");
          if (runtime == null)
          {
            throw new Exception("could not retrieve runtime");
          }
          _runtime = runtime;
        }
        return _runtime;
      }
      set { _runtime = value; }
    }

    public ResourcePoolSummary summary
    {
      get
      {
        if (_summary == null)
        {
          ResourcePoolSummary summary = this.GetProperty<ResourcePoolSummary>("summary");
          if (summary == null)
          {
            throw new Exception("could not retrieve runtime");
          }
          _summary = summary;
        }
        return _summary;
      }
      set { _summary = value; }
    }

    public ComputeResource owner
    {
      get
      {
        // The built wrapper is returned without being stored in _owner, so each read queries the
        // server unless the setter has assigned a value.
        if (_owner == null)
        {
          var val = this.GetProperty<ManagedObjectReference>("owner");
          if (val == null)
          {
            throw new Exception("could not retrieve owner");
          }
          return ManagedObject.Construct<ComputeResource>(val, session);
        }
        return _owner;
      }
      set { _owner = value; }
    }

    public ResourcePool[] resourcePool
    {
      get
      {
        if (_resourcePool == null)
        {
          ManagedObjectReference[] val = this.GetProperty<ManagedObjectReference[]>("resourcePool");
          // When the server returns null the cache stays empty and null is returned, so a later
          // read asks the server again.
          if (val != null)
          {
            _resourcePool = val.Select(x => ManagedObject.Construct<ResourcePool>(x, session)).ToArray();
          }
        }
        return _resourcePool;
      }
      set { _resourcePool = value; }
    }

    public VirtualMachine[] vm
    {
      get
      {
        if (_vm == null)
        {
          ManagedObjectReference[] val = this.GetProperty<ManagedObjectReference[]>("vm");
          if (val != null)
          {
            _vm = val.Select(x => ManagedObject.Construct<VirtualMachine>(x, session)).ToArray();
          }
        }
        return _vm;
      }
      set { _vm = value; }
    }

    /// <summary>
    /// A null field means the value has not been fetched or was cleared through its setter.
    /// </summary>
    private ComputeResource _owner;
    private ResourcePool[] _resourcePool;
    private VirtualMachine[] _vm;
    ResourceConfigSpec[] _childConfiguration;
    ResourceConfigSpec _config;
    ResourcePoolRuntimeInfo _runtime;
    ResourcePoolSummary _summary;
  }
}
