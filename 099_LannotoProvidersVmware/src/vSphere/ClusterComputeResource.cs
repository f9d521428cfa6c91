namespace Lannoto.Providers.Vmware.vSphere
{
  using Vim25Api = Vim25Api;

  /// <summary>
  /// Cluster form of ComputeResource. The fields below are plain public fields and are never loaded
  /// from the server, unlike the lazy properties inherited from the base class.
  /// </summary>
  public class ClusterComputeResource : ComputeResource
  {
    ///<summary>History of actions taken by each cluster.</summary>
    public Vim25Api.ClusterActionHistory[] actionHistory;

    ///<summary>ClusterConfigInfo data</summary>
    public Vim25Api.ClusterConfigInfo configuration;

    ///<summary>History of the faults DRS faced while generating recommendations.</summary>
    public Vim25Api.ClusterDrsFaults[] drsFault;

    ///<summary>History of the the Drs recommendations generated.</summary>
    public Vim25Api.ClusterDrsRecommendation[] drsRecommendation;

    ///<summary>History of the the Drs migration executed.</summary>
    public Vim25Api.ClusterDrsMigration[] migrationHistory;

    ///<summary>Cluster lists all corrective actions suggested by HA during a failover.</summary>
    public Vim25Api.ClusterRecommendation[] recommendation;

    // Constructor
    public ClusterComputeResource(Vim25Api.ManagedObjectReference mor, VmwareSession session)
        : base(mor, session)
    {
      // Narrower than the base check, which also accepts "ComputeResource"; only
      // "ClusterComputeResource" passes here.
      if (mor.type != "ClusterComputeResource")
      {
        throw new System.InvalidCastException("ClusterComputeResource");
      }
    }
  } // class ClusterComputeResource
} // namespace Lannoto.Providers.Vmware.vSphere
