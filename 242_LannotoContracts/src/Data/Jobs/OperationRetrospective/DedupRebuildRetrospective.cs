using System;
using Lannoto.Contracts.Data.Managers;

namespace Lannoto.Contracts.Data.Jobs.OperationRetrospective
{
    /// <summary>
    /// Object containing summary of completed dedup rebuild operation.
    /// </summary>
    public class DedupRebuildRetrospective : BaseOperationRetrospective
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public DedupRebuildRetrospective()
            : base()
        {

        }
    }
}
