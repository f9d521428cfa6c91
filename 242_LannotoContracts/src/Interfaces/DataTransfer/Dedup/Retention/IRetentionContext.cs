using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup.Retention
{
    /// <summary>
    /// This gives retention access to RDF files.
    /// </summary>
    public interface IRetentionContext
    {
        /// <summary>
        /// Should be used by the retention methods to maintain exclusive access to underlying RDF files during operation
        /// </summary>
        /// <param name="rawDataFileId"></param>
        /// <returns></returns>
        IRetentionRdfLocker LockRawDataFileAndGetFreeSpace(int rawDataFileId);

        /// <summary>
        /// This returns the ids of all raw data files in the context.
        /// </summary>
        IList<int> GetRawDataFileIdsList();
    }
}
