namespace Lannoto.Contracts.Data.CBT
{
  using System;

  /// <summary>
  /// Classifies a tracked disk path for the CBT filter and builds the forms the filter sees it in.
  /// </summary>
  public static class CbtTrackingPath
  {
    /// <summary>
    /// Unknown is a plain drive letter path; Win32Cluster a path on a cluster shared volume
    /// (X:\ClusterStorage\...); Clustered a path already in device form (\\?\ or \Device\).
    /// </summary>
    public enum Type
    {
      Unknown,
      Win32Cluster,
      Clustered
    }

    /// <summary>Root of a file on a VSS snapshot, as the filter reports it.</summary>
    public const string VssPathHeader = @"\Device\HarddiskVolumeShadowCopy*\";

    /// <summary>Root of a file on a disk volume, as the filter reports it.</summary>
    public const string DiskPathHeader = @"\Device\HarddiskVolume*\";

    private const string ClusterStorageFolder = @"ClusterStorage\";

    public static void Process(string path, out Type type)
    {
      if (ClusterIsPathOnSharedVolume(path))
      {
        type = Type.Win32Cluster;
      }
      else if (path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase))
      {
        type = Type.Clustered;
      }
      else
      {
        type = Type.Unknown;
      }
    }

    /// <summary>
    /// True for a path under the ClusterStorage folder at the root of a drive.
    /// </summary>
    public static bool ClusterIsPathOnSharedVolume(string path)
    {
      string root = DriveRoot(path);
      return root.Length > 0 && path.Substring(root.Length).StartsWith(ClusterStorageFolder, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drops the drive letter of a cluster shared volume path: C:\ClusterStorage\Vol1\a.vhdx gives
    /// \ClusterStorage\Vol1\a.vhdx, the form every node of the cluster shares.
    /// </summary>
    public static string ReplaceWin32Cluster(string path)
    {
      return @"\" + path.Substring(DriveRoot(path).Length);
    }

    /// <summary>
    /// "X:\" for a drive letter path, else empty; read from the text so it works off Windows too.
    /// </summary>
    private static string DriveRoot(string path)
    {
      return path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] == '\\' ? path.Substring(0, 3) : string.Empty;
    }
  }
}
