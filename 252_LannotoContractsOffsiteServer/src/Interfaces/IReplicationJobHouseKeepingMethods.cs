using Lannoto.Contracts.OffsiteServer.Data.Replication;

namespace Lannoto.Contracts.OffsiteServer.Interfaces
{
  /// <summary>
  /// Interface for ReplicationJobHouseKeepingMethods class.
  /// Methods for replication job house keeping.
  /// </summary>
  public interface IReplicationJobHouseKeepingMethods
  {
    #region Public methods

    /// <summary>
    /// Current method inserts job to database
    /// </summary>
    /// <param name="startSessionEventArgs">Sessions event args</param>
    void InsertReplicationJob(ReplicationSessionEventArgs startSessionEventArgs);

    /// <summary>
    /// Marks a job as completed in the replication summary page
    /// </summary>
    /// <param name="startSessionEventArgs"></param>
    void MarkReplicationJobAsComplete(ReplicationSessionEventArgs startSessionEventArgs);
    #endregion
  }
}
