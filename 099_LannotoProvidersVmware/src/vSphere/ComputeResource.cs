/*
 * Wraps a compute resource or cluster by its managed object reference and session, exposing
 * server-side properties that are fetched on first read and then cached. Each getter calls
 * GetProperty with the property name while its backing field is null. Reference-valued properties
 * are wrapped into typed objects through ManagedObject.Construct with the same session. summary
 * and configurationEx throw when the server returns null, while the reference properties stay null
 * and are fetched again on the next read. Setters replace the cache, and setting null forces a new
 * fetch.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
  using Vim25Api = Vim25Api;

  public class ComputeResource : ManagedEntity
  {
    #region Property
    private Vim25Api.ComputeResourceSummary _summary = null;
    public Vim25Api.ComputeResourceSummary summary
    {
      get
      {
        // A null backing field is the only "not loaded" marker, so a cached value is never
        // refreshed unless the setter clears it.
        if(_summary == null)
        {
          Vim25Api.ComputeResourceSummary obj = (Vim25Api.ComputeResourceSummary)this.GetProperty<Vim25Api.ComputeResourceSummary>("summary");
          if (obj == null)
          {
            // Throws a plain System.Exception instead of returning null, so callers never see a
            // null summary.
            throw new System.Exception("compute resource summary not found");
          }
          _summary = obj;
        }
        return _summary;
      }
      set { this._summary = value; }
    }
    private Vim25Api.ComputeResourceConfigInfo _configurationEx = null;
    public Vim25Api.ComputeResourceConfigInfo configurationEx
    {
      get
      {
        if(_configurationEx == null)
        {
          Vim25Api.ComputeResourceConfigInfo obj = (Vim25Api.ComputeResourceConfigInfo)this.GetProperty<Vim25Api.ComputeResourceConfigInfo>("configurationEx");
          if(obj == null)
          {
            throw new System.Exception("compute resource configuration not found");
          }
          _configurationEx = obj;
        }
        return _configurationEx;
      }
      set { this._configurationEx = value;}
    }
    private Datastore[] _datastore = null;
    public Datastore[] datastore
    {
      get
      {
        if(_datastore == null)
        {
          Vim25Api.ManagedObjectReference[] objs = (Vim25Api.ManagedObjectReference[])
            this.GetProperty<Vim25Api.ManagedObjectReference[]>("datastore");
          if(objs != null)
          {
            // Each reference becomes a Datastore bound to this object's session, in the server's
            // order. An empty array is non-null, so it is cached like any other result.
            _datastore = System.Linq.Enumerable.ToArray<Datastore>(System.Linq.Enumerable.Select<Vim25Api.ManagedObjectReference, Datastore>(objs,(x => ManagedObject.Construct<Datastore>(x, this.session))));
          }
        }
        // Null when the server returned no list; the next read asks the server again.
        return _datastore;
      }
      set { this._datastore = value; }
    }
    private EnvironmentBrowser _environmentBrowser = null;
    public EnvironmentBrowser environmentBrowser
    {
      get
      {
        if(_environmentBrowser == null)
        {
          Vim25Api.ManagedObjectReference obj = (Vim25Api.ManagedObjectReference)
            this.GetProperty<Vim25Api.ManagedObjectReference>("environmentBrowser");
          if(obj != null)
          {
            // Not cached when the server returns null, so every read in that case makes another
            // remote call.
            _environmentBrowser = ManagedObject.Construct<EnvironmentBrowser>(obj, this.session);
          }
        }
        return _environmentBrowser;
      }
      set { this._environmentBrowser = value; }
    }
    private HostSystem[] _host = null;
    public HostSystem[] host
    {
      get
      {
        if(_host == null)
        {
          Vim25Api.ManagedObjectReference[] objs = (Vim25Api.ManagedObjectReference[])
            this.GetProperty<Vim25Api.ManagedObjectReference[]>("host");
          if(objs != null)
          {
            // The same conversion as datastore, producing one HostSystem wrapper per reference.
            _host = System.Linq.Enumerable.ToArray<HostSystem>(System.Linq.Enumerable.Select<Vim25Api.ManagedObjectReference, HostSystem>(objs,(x => ManagedObject.Construct<HostSystem>(x, this.session))));
          }
        }
        return _host;
      }
      set { this._host = value; }
    }
    private Network[] _network = null;
    public Network[] network
    {
      get
      {
        if(_network == null)
        {
          Vim25Api.ManagedObjectReference[] objs = (Vim25Api.ManagedObjectReference[])
            this.GetProperty<Vim25Api.ManagedObjectReference[]>("network");
          if(objs != null)
          {
            // The same conversion, producing Network wrappers.
            _network = System.Linq.Enumerable.ToArray<Network>(System.Linq.Enumerable.Select<Vim25Api.ManagedObjectReference, Network>(objs,(x => ManagedObject.Construct<Network>(x, this.session))));
          }
        }
        return _network;
      }
      set { this._network = value; }
    }
    private ResourcePool _resourcePool = null;
    public ResourcePool resourcePool
    {
      get
      {
        if(_resourcePool == null)
        {
          Vim25Api.ManagedObjectReference obj = (Vim25Api.ManagedObjectReference)
            this.GetProperty<Vim25Api.ManagedObjectReference>("resourcePool");
          if(obj != null)
          {
            // A single reference is wrapped directly; no array conversion is needed.
            _resourcePool = ManagedObject.Construct<ResourcePool>(obj, this.session);
          }
        }
        return _resourcePool;
      }
      set { this._resourcePool = value; }
    }
    #endregion

    #region Constructor
    public ComputeResource(Vim25Api.ManagedObjectReference mor, VmwareSession session)
        : base(mor, session)
    {
      // ClusterComputeResource is also accepted because that subclass passes its reference through
      // this constructor. Any other type throws InvalidCastException before any property is read.
      if (mor.type != "ComputeResource" && mor.type != "ClusterComputeResource")
      {
        throw new System.InvalidCastException("ComputeResource");
      }
    }
    #endregion
  } // class ComputeResource
} // namespace Lannoto.Providers.Vmware.vSphere
