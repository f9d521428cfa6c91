/*
 * Wraps a datacenter by its managed object reference and session, exposing its four root folders,
 * its networks, datastores and configuration as properties fetched on first read and cached. The
 * folders and the configuration are treated as required: their getters throw a plain exception if
 * the server returns null. The network and datastore arrays may be null, and while they are, each
 * read asks the server again. References are wrapped through ManagedObject.Construct with this
 * object's session, and setters overwrite the cache.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
  using Vim25Api = Vim25Api;

  public class Datacenter : ManagedEntity
  {
    #region Property
    private Folder _vmFolder = null;
    public Folder vmFolder
    {
      get
      {
        // Only a null field triggers a fetch, so once loaded the folder is reused until the setter
        // replaces it.
        if(_vmFolder == null)
        {
          Vim25Api.ManagedObjectReference obj = (Vim25Api.ManagedObjectReference)
            this.GetProperty<Vim25Api.ManagedObjectReference>("vmFolder");
          if(obj == null)
          {
            // A missing folder is an error here rather than a null result, so callers can use
            // vmFolder without a null check.
            throw new System.Exception("vm folder does not exist");
          }
          // The wrapper shares this datacenter's session, so its own lazy reads go to the same
          // connection.
          _vmFolder = ManagedObject.Construct<Folder>(obj, this.session);
        }
        return _vmFolder;
      }
      set { this._vmFolder = value; }
    }
    private Folder _networkFolder = null;
    public Folder networkFolder
    {
      get
      {
        if(_networkFolder == null)
        {
          Vim25Api.ManagedObjectReference obj = (Vim25Api.ManagedObjectReference)
            this.GetProperty<Vim25Api.ManagedObjectReference>("networkFolder");
          if(obj == null)
          {
            throw new System.Exception("network folder does not exist");
          }
          // Same pattern as vmFolder, for the network folder.
          _networkFolder = ManagedObject.Construct<Folder>(obj, this.session);
        }
        return _networkFolder;
      }
      set { this._networkFolder = value; }
    }
    private Folder _hostFolder = null;
    public Folder hostFolder
    {
      get
      {
        if(_hostFolder == null)
        {
          Vim25Api.ManagedObjectReference obj = (Vim25Api.ManagedObjectReference)
            this.GetProperty<Vim25Api.ManagedObjectReference>("hostFolder");
          if(obj == null)
          {
            throw new System.Exception("host folder does not exist");
          }
          // Same pattern, for the host folder.
          _hostFolder = ManagedObject.Construct<Folder>(obj, this.session);
        }
        return _hostFolder;
      }
      set { this._hostFolder = value; }
    }
    private Folder _datastoreFolder = null;
    public Folder datastoreFolder
    {
      get
      {
        if(_datastoreFolder == null)
        {
          Vim25Api.ManagedObjectReference obj = (Vim25Api.ManagedObjectReference)
            this.GetProperty<Vim25Api.ManagedObjectReference>("datastoreFolder");
          if(obj == null)
          {
            throw new System.Exception("datastore folder does not exist");
          }
          // Same pattern, for the datastore folder.
          _datastoreFolder = ManagedObject.Construct<Folder>(obj, this.session);
        }
        return _datastoreFolder;
      }
      set { this._datastoreFolder = value; }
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
            // Maps each reference to a Network wrapper in the server's order. An empty array is
            // cached, but a null one is not.
            _network = System.Linq.Enumerable.ToArray<Network>(System.Linq.Enumerable.Select<Vim25Api.ManagedObjectReference, Network>(objs ,(x => ManagedObject.Construct<Network>(x, this.session))));
          }
        }
        // May be null, unlike the folder properties.
        return _network;
      }
      set { this._network = value; }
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
            // Same conversion as network, producing Datastore wrappers.
            _datastore = System.Linq.Enumerable.ToArray<Datastore>(System.Linq.Enumerable.Select<Vim25Api.ManagedObjectReference, Datastore>(objs, (x => ManagedObject.Construct<Datastore>(x, this.session))));
          }
        }
        return _datastore;
      }
      set { this._datastore = value; }
    }
    private Vim25Api.DatacenterConfigInfo _configuration = null;
    public Vim25Api.DatacenterConfigInfo configuration
    {
      get
      {
        if(_configuration == null)
        {
          Vim25Api.DatacenterConfigInfo obj = (Vim25Api.DatacenterConfigInfo)
            this.GetProperty<Vim25Api.DatacenterConfigInfo>("configuration");
          if(obj == null)
          {
            // Configuration is required, like the folders.
            throw new System.Exception("configuration could not be found");
          }
          _configuration = obj;
        }
        return _configuration;
      }
      set { this._configuration = value; }
    }
    #endregion

    #region Constructor
    public Datacenter(Vim25Api.ManagedObjectReference mor, VmwareSession session)
        : base(mor, session)
    {
      // Only the exact type "Datadenter" is accepted; any other reference throws
      // InvalidCastException before any property is read.
      if (mor.type != "Datacenter")
      {
        throw new System.InvalidCastException("Datacenter");
      }
    }
    #endregion
  } // class Datacenter
} // namespace Lannoto.Providers.Vmware.vSphere
