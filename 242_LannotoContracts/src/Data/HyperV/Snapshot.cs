using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Data.HyperV
{
  /// <summary>
  /// Contains information about a virtual machine snapshot.
  /// </summary>
  public struct Snapshot
  {    
    /// <summary>
    /// Constructor for the Snapshot structure.
    /// </summary>
    /// <param name="index">The index of the snapshot (<see cref="Index"/>)</param>
    /// <param name="guid">Snapshot guid (<see cref="GUID"/>)</param>
    /// <param name="configFilePath">Snapshot COnfig file path (<see cref="ConfigFilePath"/>)</param>
    /// <param name="snapshotDrives">Snapshot drives (<see cref="Drives"/>)</param>
    /// <param name="vsv">Vsv file (<see cref="Vsv"/>)</param>
    /// <param name="bin">Bin file (<see cref="Bin"/>)</param>
    public Snapshot(int index, string guid, string configFilePath, List<Drive> snapshotDrives, string vsv, string bin)
    {
      // Drives keeps the caller's list reference, so copies of this struct share one list and a
      // change made through one copy shows in all of them.
      this.Index = index;
      this.GUID = guid;
      this.ConfigFilePath = configFilePath;
      this.Drives = snapshotDrives;
      this.Vsv = vsv;
      this.Bin = bin;
    }

    /// <summary>
    /// The <code>Index</code> member variable stores the index of the snapshot.
    /// </summary>
    public int Index;
    /// <summary>
    /// The <code>Guid</code> member variable stores the unique guid of the snapshot.
    /// </summary>
    public string GUID;
    /// <summary>
    /// The <code>ConfigFilePath</code> member variable stores the drive path of the configuration file associated with this snapshot.
    /// </summary>
    public string ConfigFilePath;
    /// <summary>
    /// The <code>Vsv</code> member variable stores the drive path of the VSV file associated with this snapshot.
    /// </summary>
    public string Vsv;
    /// <summary>
    /// The <code>Bin</code> member variable stores the drive path of the BIN file associated with this snapshot.
    /// </summary>
    public string Bin;
    /// <summary>
    /// The <code>Drives</code> member variable stores the list of drives associated with this snapshot.
    /// </summary>
    public List<Drive> Drives;
  }
}
