/*
 * Marker retrospective for backup location optimization jobs; it holds no data.
 */
namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective
{
    public class BackupLocationOptimizationRetrospective : BaseOperationRetrospective
    {
        public BackupLocationOptimizationRetrospective() : base()
        {
        }
    }
}
