/*
 * Wraps a datastore by its managed object reference and session, reading its browser, capability,
 * host mounts, info, IORM settings, summary and virtual machines from the server on first access
 * and caching them. browser, capability, info and summary are required and throw a plain exception
 * when the server returns null. host, iormConfiguration and vm may be null, and stay uncached
 * while null. Reference-valued results become typed wrappers bound to the same session, and each
 * setter replaces the cached value.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
  using Vim25Api = Vim25Api;

  public class Datastore : ManagedEntity
  {
    #region Property
    private HostDatastoreBrowser _browser = null;
    public HostDatastoreBrowser browser
    {
      get
      {
        if(_browser == null)
        {
          Vim25Api.ManagedObjectReference obj = (Vim25Api.ManagedObjectReference)
            this.GetProperty<Vim25Api.ManagedObjectReference>("browser");
          if(obj == null)
          {
            throw new System.Exception("host datastore browser does not exist");
          }
          // The browser wrapper shares this datastore's session.
          _browser = ManagedObject.Construct<HostDatastoreBrowser>(obj, this.session);
        }
        return _browser;
      }
      set { this._browser = value; }
    }
    private Vim25Api.DatastoreCapability _capability = null;
    public Vim25Api.DatastoreCapability capability
    {
      get
      {
        if(_capability == null)
        {
          Vim25Api.DatastoreCapability obj =
          (Vim25Api.DatastoreCapability)this.GetProperty<Vim25Api.DatastoreCapability>("capability");
          if(obj == null)
          {
            throw new System.Exception("datastore capability could not be found");
          }
          // Cached only after the null check, so a failed read leaves the field null and the next
          // access tries again.
          _capability = obj;
        }
        return _capability;
      }
      set { this._capability = value; }
    }
    private Vim25Api.DatastoreHostMount[] _host = null;
    public Vim25Api.DatastoreHostMount[] host
    {
      get
      {
        if(_host == null)
        {
          // The result is neither checked nor wrapped; these are plain data objects, and a null
          // result means the next read calls the server again.
          _host = (Vim25Api.DatastoreHostMount[])this.GetProperty<Vim25Api.DatastoreHostMount[]>("host");
        }
        return _host;
      }
      set { this._host = value; }
    }
    private Vim25Api.DatastoreInfo _info = null;
    public Vim25Api.DatastoreInfo info
    {
      get
      {
        if(_info == null)
        {
         Vim25Api.DatastoreInfo obj =
            (Vim25Api.DatastoreInfo)this.GetProperty<Vim25Api.DatastoreInfo>("info");
          if(obj == null)
          {
            throw new System.Exception("datastore info could not be found");
          }
          _info = obj;
        }
        return _info;
      }
      set { this._info = value; }
    }
    private Vim25Api.StorageIORMInfo _iormConfiguration = null;
    public Vim25Api.StorageIORMInfo iormConfiguration
    {
      get
      {
        if(_iormConfiguration == null)
        {
          // Optional, like host: a null result is returned as is.
          _iormConfiguration = (Vim25Api.StorageIORMInfo)
            this.GetProperty<Vim25Api.StorageIORMInfo>("iormConfiguration");
        }
        return _iormConfiguration;
      }
      set { this._iormConfiguration = value; }
    }
    private Vim25Api.DatastoreSummary _summary = null;
    public Vim25Api.DatastoreSummary summary
    {
      get
      {
        if(_summary == null)
        {
          Vim25Api.DatastoreSummary obj =
            (Vim25Api.DatastoreSummary)this.GetProperty<Vim25Api.DatastoreSummary>("summary");
          if(obj == null)
          {
            throw new System.Exception("datastore summary could not be found");
          }
          _summary = obj;
        }
        return _summary;
      }
      set { this._summary = value; }
    }
    private VirtualMachine[] _vm = null;
    public VirtualMachine[] vm
    {
      get
      {
        if(_vm == null)
        {
          Vim25Api.ManagedObjectReference[] objs = (Vim25Api.ManagedObjectReference[])
            this.GetProperty<Vim25Api.ManagedObjectReference[]>("vm");
          if(objs != null)
          {
            // Each reference becomes a VirtualMachine wrapper on this session, in the server's
            // order. An empty array is cached.
            _vm = System.Linq.Enumerable.ToArray<VirtualMachine>(System.Linq.Enumerable.Select<Vim25Api.ManagedObjectReference, VirtualMachine>(objs,(x => ManagedObject.Construct<VirtualMachine>(x, this.session))));
          }
        }
        return _vm;
      }
      set { this._vm = value; }
    }

    #endregion

    #region Constructor
    public Datastore(Vim25Api.ManagedObjectReference mor, VmwareSession session)
        : base(mor, session)
    {
      // Only the exact type "Datastore" is accepted; anything else throws InvalidCastException.
      if (mor.type != "Datastore")
      {
        throw new System.InvalidCastException("Datastore");
      }
    }
    #endregion
  } // class Datastore
} // namespace Lannoto.Providers.Vmware.vSphere
