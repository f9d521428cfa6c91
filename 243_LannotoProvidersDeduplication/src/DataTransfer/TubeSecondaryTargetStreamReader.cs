/*
 * Decodes a mapping stream into BlockInfo items as the source tube of a pipeline. Open wraps the
 * stream in a UTF-8 BinaryReader and sets decoder callbacks. These copy the header's backup
 * versions, time zone and source-file count into the shared secondary context and register each
 * source file, before the block enumerator is created. FetchBlock hands out one decoded block per
 * call and null at the end. CloseSelf disposes the enumerator, reader and stream in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Store.Contracts;
using Lannoto.Common.Tracing;
using static Lannoto.Store.Operation.Providers.DataTransfer.MappingTransfer;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
	internal class TubeSecondaryTargetStreamReader : Tube
    {
        private Stream sourceStream;
        private BinaryReader sourceReader;
        private Decoder decoder;
        private IEnumerator<BlockInfo> blockEnumerator;
        private readonly SessionSecondaryContext secondarycontext;
		
		public TubeSecondaryTargetStreamReader(Stream mappingDbStream, SessionSecondaryContext sessionSecondaryContext, string filename = "Mapping") : base(filename, sessionSecondaryContext.Telemetry)
        {
            sourceStream = mappingDbStream;
            this.secondarycontext = sessionSecondaryContext;
        }

        public override void Open()
        {
            try
            {
                // leaveOpen is true, so closing the reader leaves the stream open; CloseSelf
                // closes the stream separately.
                this.sourceReader = new BinaryReader(this.sourceStream, System.Text.Encoding.UTF8, true);
                this.decoder = new Decoder();
                this.decoder.OnAfterReadHeader = () =>
                    {
                        // Get mapping versions and tell secondary.
                        this.secondarycontext.MappingVersionUtc = this.decoder.UtcBackupVersionKvp;
                        this.secondarycontext.MappingVersionLocal = this.decoder.LocalTimeBackupVersionKvp;
                        this.secondarycontext.MappingTimeZone = this.decoder.BackupVersionTimeZoneKvp;

                        // We need the number of entries to set up remote connections.
                        this.secondarycontext.MappingSourceFilesLength = decoder.SourceFileCount;
                        Tracer.Info("Header",
                            new Dictionary<string, object>{{"UtcBackupVersionKvp", this.decoder.UtcBackupVersionKvp}, {"LocalTimeBackupVersionKvp", this.decoder.LocalTimeBackupVersionKvp}, {"BackupVersionTimeZoneKvp", this.decoder.BackupVersionTimeZoneKvp}}, this);
                    };
                // Each source file is stored in the context, where the database writer tube later
                // takes it by SourceFileId with GetAndRemoveSourceFile.
                this.decoder.OnBeforeSourceFile = sourceFile => this.secondarycontext.AddSourcefile(sourceFile);
                // The callbacks are assigned before the enumerator is created, so they are in
                // place when decoding reaches the header and source files.
                this.blockEnumerator = this.decoder.DecodeMapping(this.sourceReader).GetEnumerator();
            }
            catch (Exception)
            {
                Tracer.Error("An error occurred in the tube while starting mapping database read: " + sourceReader?.BaseStream?.Position, this);
                throw;
            }
            base.Open();
        }

        protected internal override BlockInfo FetchBlock()
        {
            try
            {
                // The loop returns on its first pass, so it acts as an if: one block per call, and
                // null once the enumerator is exhausted.
                while (this.blockEnumerator.MoveNext())
                {
                    return this.blockEnumerator.Current;
                }
                Tracer.Info("Mapping data was decoded", this);
                return null;
            }
            catch (Exception e)
            {
                Tracer.Error("Failed reading mapping data", e, this);
                throw;
            }
        }

        /// <summary>
        /// Left empty because this tube only produces blocks through FetchBlock.
        /// </summary>
        protected override void ProcessBlock(BlockInfo block)
        {
        }
        
        protected override void CloseSelf(Deadline deadline)
        {
            // The enumerator goes before the reader it reads from, then the stream; each is set to
            // null so a repeated close skips it.
            this.blockEnumerator?.Dispose();
            this.blockEnumerator = null;
            this.sourceReader?.Close();
            this.sourceReader = null;
            this.sourceStream?.Close();
            this.sourceStream = null;

            base.CloseSelf(deadline);
        }
    }
}
