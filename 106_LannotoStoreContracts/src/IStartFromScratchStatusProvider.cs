using Lannoto.Common.DataTransfer.Core;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// StartFromScratchStatusParameters
    /// </summary>
    public class StartFromScratchStatusParameters
    {
        /// <summary>
        /// Input for the start from scratch check; all three values select which backup is checked.
        /// </summary>
        public Namespace Namespace { get; set; }
        /// <summary>
        /// The location whose metainfo is checked for this namespace.
        /// </summary>
        public BackupLocation BackupLocation { get; set; }
        /// <summary>
        /// The backup type being run, since the check may differ per operation type.
        /// </summary>
        public BackupOperationType BackupType { get; set; }
    }

    /// <summary>
    /// Interface for checking the metainfo of the backup.
    /// </summary>
    public interface IStartFromScratchStatusProvider
    {
        /// <summary>
        /// Checks the current metainfo
        /// </summary>
        /// <param name="sfsParams">StartFromScratchStatusParameters</param>
        /// <exception cref="OperationAbortedException"></exception>
        void CheckStartFromScratch(StartFromScratchStatusParameters sfsParams);
    }
}
