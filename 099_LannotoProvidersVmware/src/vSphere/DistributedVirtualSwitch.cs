/*
 * Wraps a distributed virtual switch by its managed object reference and session, reading its
 * capability, config, network resource pools, port groups, runtime, summary and uuid from the
 * server on first access and caching them. capability, config, summary and uuid are required and
 * throw a plain exception when the server returns null. networkResourcePool, portgroup and runtime
 * may be null, and are fetched again while they stay null. Port group references become wrappers
 * on the same session. The constructor requires API version 4.0 or later.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
  using Vim25Api = Vim25Api;

  public class DistributedVirtualSwitch : ManagedEntity
  {
    #region Property
    private Vim25Api.DVSCapability _capability = null;
    public Vim25Api.DVSCapability capability
    {
      get
      {
        if(_capability == null)
        {
          Vim25Api.DVSCapability obj =
            (Vim25Api.DVSCapability)this.GetProperty<Vim25Api.DVSCapability>("capability");
          if(obj == null)
          {
            throw new System.Exception("could not get capability");
          }
          _capability = obj;
        }
        return _capability;
      }
      set { this._capability = value; }
    }
    private Vim25Api.DVSConfigInfo _config = null;
    public Vim25Api.DVSConfigInfo config
    {
      get
      {
        if(_config == null)
        {
          Vim25Api.DVSConfigInfo obj =
            (Vim25Api.DVSConfigInfo)this.GetProperty<Vim25Api.DVSConfigInfo>("config");
          if(obj == null)
          {
            throw new System.Exception("could not get config");
          }
          _config = obj;
        }
        return _config;
      }
      set { this._config = value; }
    }
    private Vim25Api.DVSNetworkResourcePool[] _networkResourcePool = null;
    public Vim25Api.DVSNetworkResourcePool[] networkResourcePool
    {
      get
      {
        if(_networkResourcePool == null)
        {
          // Optional: a null result is returned and not cached.
          _networkResourcePool = (Vim25Api.DVSNetworkResourcePool[])
            this.GetProperty<Vim25Api.DVSNetworkResourcePool[]>("networkResourcePool");
        }
        return _networkResourcePool;
      }
      set { this._networkResourcePool = value; }
    }
    private DistributedVirtualPortgroup[] _portgroup = null;
    public DistributedVirtualPortgroup[] portgroup
    {
      get
      {
        if(_portgroup == null)
        {
          Vim25Api.ManagedObjectReference[] objs = (Vim25Api.ManagedObjectReference[])
            this.GetProperty<Vim25Api.ManagedObjectReference[]>("portgroup");
          if(objs != null)
          {
            // Each reference becomes a DistributedVirtualPortgroup wrapper. Each wrapper repeats
            // the 4.0 version check in its own constructor.
            this._portgroup = System.Linq.Enumerable.ToArray<DistributedVirtualPortgroup>(System.Linq.Enumerable.Select<Vim25Api.ManagedObjectReference, DistributedVirtualPortgroup>(objs,(x => ManagedObject.Construct<DistributedVirtualPortgroup>(x, this.session))));
          }
        }
        return _portgroup;
      }
      set { this._portgroup = value; }
    }
    private Vim25Api.DVSRuntimeInfo _runtime = null;
    public Vim25Api.DVSRuntimeInfo runtime
    {
      get
      {
        if(_runtime == null)
        {
          // Optional, like networkResourcePool.
          _runtime = (Vim25Api.DVSRuntimeInfo)this.GetProperty<Vim25Api.DVSRuntimeInfo>("runtime");
        }
        return _runtime;
      }
      set { this._runtime = value; }
    }
    private Vim25Api.DVSSummary _summary = null;
    public Vim25Api.DVSSummary summary
    {
      get
      {
        if(_summary == null)
        {
          Vim25Api.DVSSummary obj =
            (Vim25Api.DVSSummary)this.GetProperty<Vim25Api.DVSSummary>("summary");
          if(obj == null)
          {
            throw new System.Exception("could not get summary");
          }
          _summary = obj;
        }
        return _summary;
      }
      set { this._summary = value; }
    }
    private string _uuid = null;
    public string uuid
    {
      get
      {
        if(_uuid == null)
        {
          string obj = (string)this.GetProperty<string>("uuid");
          if(obj == null)
          {
            // The uuid is required; the getter never returns null.
            throw new System.Exception("could not get uuid");
          }
          _uuid = obj;
        }
        return _uuid;
      }
      set { this._uuid = value; }
    }

    #endregion

    #region Constructor
    public DistributedVirtualSwitch(Vim25Api.ManagedObjectReference mor, VmwareSession session)
        : base(mor, session)
    {
      // Checked before the type test, so older sessions fail with NotSupportedException whatever
      // the reference is. The message reports the session's major and minor version.
      if (!session.CheckVersion("4.0"))
      {
        throw new System.NotSupportedException(string.Format("DistributedVirtualSwitch is only supported for version >= 4.0. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
      }
      // Accepts both the generic switch type and "VmwareDistributedVirtualSwitch", so either kind
      // of reference can be wrapped by this class.
      if (mor.type != "DistributedVirtualSwitch" && mor.type != "VmwareDistributedVirtualSwitch")
      {
        throw new System.InvalidCastException("DistributedVirtualSwitch");
      }
    }
    #endregion
  } // class DistributedVirtualSwitch
} // namespace Lannoto.Providers.Vmware.vSphere
