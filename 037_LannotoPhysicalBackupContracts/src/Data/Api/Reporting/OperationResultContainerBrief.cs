/*
 * Groups the latest backup and offsite copy results with the last successful one of each; any of
 * the four may be null.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Reporting
{
    public class OperationResultContainerBrief
    {
        public OperationResultBrief Backup { get; set; }

        public OperationResultBrief OffsiteCopy { get; set; }

        public OperationResultBrief LastSuccessfulBackup { get; set; }

        public OperationResultBrief LastSuccessfulOffsiteCopy { get; set; }
    }
}
