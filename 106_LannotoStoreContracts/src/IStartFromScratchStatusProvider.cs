using Lannoto.Common.DataTransfer.Core;

namespace Lannoto.Store.Contracts
{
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
