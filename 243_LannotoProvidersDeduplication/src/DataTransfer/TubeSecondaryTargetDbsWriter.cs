using System;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Store.Contracts;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    /// <summary>
    /// Writes blocks to databases on the secondary, and retains shared blocks data while all information is written to the mapping file.
    /// Relies on last un-looked-up block holding the correct OffsetInSource to mark new source file specification.
    /// </summary>
    internal class TubeSecondaryTargetDbsWriter : TubeConnector
    {
        private readonly SessionSecondaryContext sessionSecondaryContext;
        private SourceFile lastSourceFile;

        public TubeSecondaryTargetDbsWriter(Tube innerTube, SessionSecondaryContext sessionSecondaryContext) : base(innerTube)
        {
            this.sessionSecondaryContext = sessionSecondaryContext;
        }

        protected override void ProcessBlock(BlockInfo block)
        {
            if (block == null) return;

            // Pass source file specification to secondary on new source file
            var sourceFile = this.sessionSecondaryContext.GetAndRemoveSourceFile(block.SourceFileId);
            if (sourceFile != null)
            {
                if (this.lastSourceFile != null && !this.lastSourceFile.Equals(sourceFile))
                {
                    sessionSecondaryContext.EndFileBackup();
                }
                this.lastSourceFile = sourceFile;
                this.sessionSecondaryContext.StartFileBackup(sourceFile);
            }

            // If already encountered and lookup says block is not saved to DB yet. Make the primary block remember the block.
            if (block.AlreadyEncountered && !block.SharedBlock.SavedToDb)
            {
                block.SharedBlock.AddPiggyBackedBlock_NotThreadSafe(block);
            }
            // Put it in the database (either as regular or incomplete block)
            else if (!block.IsBlank && block.NeedsTreatment)
            {
                this.sessionSecondaryContext.InsertIntoIncompleteBlocksDb(block);
                block.SharedBlock.SavedToDb = true;
            }
            else
            {
                this.sessionSecondaryContext.InsertBlockInMappingDb(block);
                block.SharedBlock.SavedToDb = true;
            }
        }
    }
}
