using System;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Providers.Replication.Data;

namespace Lannoto.Providers.Replication.Contracts
{
    /// <summary>
    /// Store item only exposes SessionTracer at the top level.  All other fields are internal or private
    /// </summary>
    internal abstract class ReplicationSessionStoreItem<T> : IDisposable, IComparable<ReplicationSessionStoreItem<T>>
    {
        #region Abstract Fields

        /// <summary>
        /// Progress, Vm and OpenMode are internal, so only SessionTracer is visible outside this
        /// assembly; each concrete session supplies its own values.
        /// </summary>
        internal abstract ProgressContainer Progress { get; }
        internal abstract VmIdentifier Vm { get; }
        internal abstract ReplicationOpenMode OpenMode { get; }

        /// <summary>
        /// The TraceSource that this replication session is using to trace/log.  Make this abstract so future replication
        /// session providers will not be able to use the LannotoRemoteLogger and they will be FORCED to migrate code to use
        /// the TraceSource that the oss controller creates for them
        /// </summary>
        public abstract ITraceSource SessionTracer { get; }

        #endregion

        /// <summary>
        /// The time when this item was accessed at which point it should be sorted to the head of the idle list
        /// </summary>
        internal DateTime LastAccessed { get; set; }

        /// <summary>
        /// The index of this item in the min heap
        /// </summary>
        internal int HeapIndex { get; set; }

        /// <summary>
        /// The key identifying this session
        /// </summary>
        internal T Key { get; set; }

        #region Overrides

        /// <summary>
        /// Sort these items by their last accessed time
        /// </summary>
        /// <param name="other">The object to compare to</param>
        /// <returns>Lt,eq,gt</returns>
        public int CompareTo(ReplicationSessionStoreItem<T> other)
        {
            // Orders items by LastAccessed alone, so the least recently used session sits at the
            // root of the min heap; two items with equal times compare as equal, and a null other
            // throws.
            return this.LastAccessed.CompareTo(other.LastAccessed);
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Dispose the all the bits of this object
        /// </summary>
        public abstract void Dispose();

        #endregion
    }
}
