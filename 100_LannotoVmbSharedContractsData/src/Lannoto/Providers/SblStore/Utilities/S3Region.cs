/*
 * Names an S3 region by Value and the backup location types it serves; the built-in MinIO entry
 * serves only Local locations, leaves ServiceSuffix null and is the sole element of Regions.
 */
using Lannoto.Store.Contracts;
using System.Collections.Generic;

namespace Lannoto.Providers.SblStore.Utilities
{
  public class S3Region
  {
    public Dictionary<S3BackupLocationType, string> SupportedHost { get; set; }
    public string Value { get; set; }

    public string ServiceSuffix { get; set; }

    public static readonly S3Region MinIO = new S3Region
    {
      SupportedHost= new Dictionary<S3BackupLocationType, string>()
      {
        { S3BackupLocationType.Local, "Local" },
      },
      Value = "local"
    };

    public static readonly List<S3Region> Regions = new List<S3Region> { MinIO };
  }
}
