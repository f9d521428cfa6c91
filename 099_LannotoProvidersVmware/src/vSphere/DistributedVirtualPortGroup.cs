/*
 * Wraps a distributed virtual port group, a kind of Network, by its managed object reference and
 * session, exposing key, config and portKeys as lazily fetched, cached properties. key and config
 * throw when the server returns null, while portKeys may be null and is then fetched again on each
 * read. The constructor requires API version 4.0 or later before it checks the reference type.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
  using Vim25Api = Vim25Api;

  public class DistributedVirtualPortgroup : Network
  {
    #region Property
    private string _key = null;
    public string key
    {
      get
      {
        if(_key == null)
        {
          string obj = (string)this.GetProperty<string>("key");
          if(obj == null)
          {
            throw new System.Exception("could not get key");
          }
          _key = obj;
        }
        return _key;
      }
      set { this._key = value; }
    }
    private Vim25Api.DVPortgroupConfigInfo _config = null;
    public Vim25Api.DVPortgroupConfigInfo config
    {
      get
      {
        if(_config == null)
        {
          Vim25Api.DVPortgroupConfigInfo obj =
            (Vim25Api.DVPortgroupConfigInfo)this.GetProperty<Vim25Api.DVPortgroupConfigInfo>("config");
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
    private string[] _portKeys = null;
    public string[] portKeys
    {
      get
      {
        if(_portKeys == null)
        {
          // No null check: a group without port keys yields null, and each later read repeats the
          // remote call.
          _portKeys = (string[])this.GetProperty<string[]>("portKeys");
        }
        return _portKeys;
      }
      set { this._portKeys = value; }
    }
    #endregion

    #region Constructor
    public DistributedVirtualPortgroup(Vim25Api.ManagedObjectReference mor, VmwareSession session)
        : base(mor, session)
    {
      // The version check runs first, so on an older API a NotSupportedException is thrown even
      // for a reference of the wrong type.
      if (!session.CheckVersion("4.0"))
      {
        throw new System.NotSupportedException(string.Format("DistributedVirtualPortgroup is only supported for version >= 4.0. Session has version {0}.{1}", session.apiMajor,session.apiMinor));
      }
      if (mor.type != "DistributedVirtualPortgroup")
      {
        throw new System.InvalidCastException("DistributedVirtualPortgroup");
      }
    }
    #endregion
  } // class DistributedVirtualPortgroup
} // namespace Lannoto.Providers.Vmware.vSphere
