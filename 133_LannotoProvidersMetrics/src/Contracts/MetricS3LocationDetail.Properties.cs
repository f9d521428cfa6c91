/*
 * Holds one S3 backup location's metric fields: its type, pool id and bucket name as strings, plus
 * its current used size.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;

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
