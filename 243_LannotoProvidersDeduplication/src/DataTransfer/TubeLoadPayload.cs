/*
 * Rewrites each block passing through the wrapped tube so that it points at stored data. The
 * block's source file id and offset are looked up in the restore session's backup version mapping
 * file. The mapped offset and shared block then replace the block's own, and the session fills in
 * the payload.
 */
using System;
using System.Collections.Generic;

using Lannoto.Base.Errors;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Store.Contracts;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    /// <summary>
    /// A tube connector that wraps another tube, loading the data controlled by such tube from
    /// a Lannoto store RESTORE SESSION (see <see cref="IStoreRestoreSession"/>)
    /// </summary>
    class TubeLoadPayload : TubeConnector
    {                  
        readonly Object readerLock = new Object();

        readonly IStoreRestoreSession storeRestoreSession;

        public TubeLoadPayload(Tube innerTube, IStoreRestoreSession storeRestoreSession)
            : base(innerTube)
        {                        
            this.storeRestoreSession = storeRestoreSession;
        }

        protected internal override void OpenOnWorkerThread()
        {
            base.OpenOnWorkerThread();
        }

        protected internal override void CloseOnWorkerThread()
        {
            IList<Exception> exceptions = null;
            try
            {
                base.CloseOnWorkerThread();                
            }
            catch (Exception ex)
            {
                // Exceptions from the base close are collected here and raised afterwards through
                // LannotoAggregateException.Throw.
                LannotoAggregateException.Aggregate(ref exceptions, ex);
            }

            LannotoAggregateException.Throw(exceptions);
        }        

        protected override void ProcessBlock(BlockInfo block)
        {
            if(block == null) { return; }
            var sourceFileId = block.SourceFileId;
            var offsetInBackupVersion = block.OffsetInSource;

            var mappingFile = storeRestoreSession.GetBackupVersionMappingFile();
            var mappedBlock = mappingFile.ReadBlock(sourceFileId, offsetInBackupVersion, throwIfNotFound: false);
            // The lookup passes throwIfNotFound false, so a block with no mapping entry comes back
            // null and passes through unchanged.
            if(mappedBlock == null) { return; }

            block.OffsetInSource = mappedBlock.OffsetInSource;
            block.SharedBlock = mappedBlock.SharedBlock;
            // A blank mapped block keeps its remapped offset and shared block but gets no payload
            // read from the session.
            if(!mappedBlock.IsBlank)
            {
                storeRestoreSession.PopulateBlockPayload(block);
            }
        }
    }
}
