/*
 * Describes one S3 backup location: S3 type, pool id, bucket and current size.
 */
namespace Lannoto.Providers.Metrics.Contracts
{
    public class MetricS3LocationDetail
    {
        public string S3Type { get; set; }
        public string BackupLocationPoolId { get; set; }
        public long CurrentSize { get; set; }
        public string BucketName { get; set; }
    }
}
