using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.IO;
using System.Reflection;
using System.Security.Cryptography;

using Lannoto.Providers.V6DT.Pipes;
using Lannoto.Providers.V6DT.Filters;
using Lannoto.Providers.V6DT.Databases;
using Lannoto.Base.Utilities.Hashes;
using static Lannoto.Providers.V6DT.Databases.Descriptors.Table;
using Lannoto.Contracts.Data.DataTransfer;

namespace Lannoto.Providers.V6DT.Filters
{
    /// <summary>
    /// Base Class for Local Refactored Delta filters
    /// These filters are responsible for processing local checksums and returning new checksums for filters in other process stacks
    /// </summary>
    abstract class ServerSideReceiver : Filter
    {

        /// <summary>
        /// Subclasses get their input from a parent process through PushBlock instead of from an
        /// upstream pipe.
        /// </summary>
        protected ServerSideReceiver(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
            : base(processDescriptor, pipeDescriptor) { }

        /// <summary>
        /// This is the way that the parent process receives checksums from the local filter
        /// </summary>
        /// <param name="block">A block of checksums from the child process</param>
        public void PushBlock(byte[] block)
        {
            // Blocks pushed here are read by the subclass's DoWork in the order they were pushed.
            InQueue.Enqueue(block);
        }
    }

    /// <summary>
    /// A container of filter stages. Each nested class dequeues from InQueue until a null buffer
    /// arrives, then sets BreakLoop and returns 0.
    /// </summary>
    class LocalChecksumCalculators
    {
        #region Full Checksum Creation
        /// <summary>
        /// Process the checksums from a locally-encrypted, locally-decrypted processing pair and return them to the Remote Destination Sync Filter
        /// </summary>
        public class LocalRdFullChecksums : Filter
        {
            /// <summary>
            /// This is opened in Initialize and disposed in Cleanup. DoWork and Resume assume
            /// Initialize has already run.
            /// </summary>
            protected Signature SignatureDatabase;

            /// <summary>
            /// Whether the database is plaintext or not
            /// </summary>
            protected bool Treated;

            /// <summary>
            /// Constructor of the Local Refactored Delta filter
            /// </summary>
            /// <param name="processDescriptor">Process Descriptor with paths, keys, configurable and runtime settings</param>
            /// <param name="pipeDescriptor">Descriptor of the pipe that this filter will use to write its output to the pipeline</param>
            public LocalRdFullChecksums(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
                : base(processDescriptor, pipeDescriptor)
            { }

            /// <summary>
            /// The Initialise method can be overridden by any filter in the pipeline and is called when the filter is initialised.
            /// In this instance, it is used to initialise the Signature Database, and open it
            /// </summary>
            public override void Initialize()
            {
                FilterTrace(MethodBase.GetCurrentMethod().Name,
                   "Initialising filter. Opening database: " + ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbNew,
                   null
                   );
                SignatureDatabase = new Signature(ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbNew, ProcessDescriptor.LogProvider);
                // Open(false) is used here, while the verification filters that read the seed
                // database use Open(true).
                SignatureDatabase.Open(false);

                // This is computed once per run from the primary treatment. It decides whether
                // DoWork splits the buffer into hash slices or forwards it whole.
                Treated = !Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(ProcessDescriptor.Treatments.PrimaryTreatment);

                FilterTrace(MethodBase.GetCurrentMethod().Name,
                    "Initialisation complete. Treated = " + Treated.ToString(),
                    null
                    );
            }

            /// <summary>
            /// The Cleanup method (if overridden) is called just before the filter dispose method is called, and prior to the Filter timing information being collated
            /// In this instance, it disposes the signature database.
            /// </summary>
            internal override void Cleanup()
            {
                FilterTrace(MethodBase.GetCurrentMethod().Name,
                    "Cleaning up, disposing: " + ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbNew,
                    null
                );

                // Cleanup may run even when Initialize did not get as far as creating the
                // database.
                if (SignatureDatabase != null)
                {
                    SignatureDatabase.Dispose();
                }

                FilterTrace(MethodBase.GetCurrentMethod().Name, "Cleanup complete", null);
            }

            /// <summary>
            /// Resume factory resume method for the filter. Called when the back up resumes from network interruption and the sync is rolled back to the  last sync
            /// In this instance, it deletes from the signature database in offsets written AFTER the resume offset
            /// </summary>
            /// <param name="offset">Any offset after the last offset that was synced across the network</param> 
            public override void Resume(long offset)
            {
                // Rows past the resume offset are removed before the base resume runs. This keeps
                // the signature database from holding entries for data that will be sent again.
                FilterTrace(MethodBase.GetCurrentMethod().Name,
                    "Deleting: " + SignatureDatabase.DeleteFromOffset(offset).ToString() + " rows from current signature database",
                    null
                    );

                base.Resume(offset);
            }
            /// <summary>
            /// DoWork abstract method is implemented by all derived filter classes.
            /// This method is the main worker method for the filter and is called iteratively after each block is read into the InQueue concurrent buffer/queue.
            /// Derived filters do not require any loop constructs as these are handled within the filter factory's
            /// 
            /// </summary>
            /// <returns>
            /// Integer containing the length of the block that was processed in this iteration. Used for calculating throughput and size statistics for timers
            /// </returns>
            protected override int DoWork()
            {
                //Get the next available buffer and exit from the loop if no bufers are available
                WorkingBuffer = InQueue.Dequeue();
                if (WorkingBuffer == null)
                {
                    // A null buffer marks the end of input. Setting BreakLoop stops the factory
                    // loop, and returning 0 keeps an empty block out of the statistics.
                    BreakLoop = true;
                    FilterTrace("DoWork", "Breaking loop due to null buffer", null);
                    return 0;
                }

                int offset = 0;                                //We'll use this for new buffer creation

                // if qcda is on, the blocks will be 4 bytes
                bool qcdaSupported = (ProcessDescriptor.Options.QcdaSupported == true && WorkingBuffer.Length == 4);

                //Process the incoming block and save the checksum to the database
                IEnumerable<HashEntryMd51> hashes = SignatureDatabase.ProcessBlock(WorkingBuffer, !Treated, qcdaSupported);

                // The incoming buffer is split into one slice per hash entry, in order. For a
                // treated stream, the entry lengths must sum to no more than the buffer length, or
                // BlockCopy throws.
                foreach (HashEntryMd51 HashEntry in hashes)
                {
                    if (Treated)
                    {
                        if (qcdaSupported)
                        {
                            //QCDA is enabled and this block has a changed length, hence we're sending a block of length 4
                            
                            //Now add the data compression offset that we've calculated in the filter
                            offset += BitConverter.ToInt32(WorkingBuffer, 0);

                            OutQueue.Enqueue(WorkingBuffer);
                        }
                        else
                        {
                            //Create a new buffer to copy the data into. This buffer has to have a length equal to the length of the block processing hash
                            //Hashes of encrypted blocks may be any length, so there is no fixed block length any more.
                            byte[] sig = new byte[HashEntry.Length];
                            // The slices are consecutive. With entries of 16 and 20 bytes, the
                            // first slice is bytes 0 to 15 and the second is bytes 16 to 35.
                            Buffer.BlockCopy(WorkingBuffer, offset, sig, 0, sig.Length);
                            offset += sig.Length;
                            OutQueue.Enqueue(sig);
                        }
                    }
                }

                //If the block is plaintext, then send back the whole block
                if (!Treated)
                {
                    OutQueue.Enqueue(WorkingBuffer);
                }

                // The input length is returned even when the output was split, so the statistics
                // reflect bytes received.
                return WorkingBuffer.Length;
            }
        }
        #endregion

        #region Incremental Scan Checksums
        /// <summary>
        /// Process the incremental scan checksums from  local to remote destination sync filter
        /// </summary>
        public class LocalRdIncScanChecksums : Filter
        {
            private SignatureCompare compareController;

            /// <summary>
            /// Constructor of the local refactored delta filter
            /// </summary>
            /// <param name="processDescriptor">Process Descriptor with paths, keys, configurable and runtime settings</param>
            /// <param name="pipeDescriptor">Descriptor of the pipe that this filter will use to write its output to the pipeline</param>
            public LocalRdIncScanChecksums(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
                : base(processDescriptor, pipeDescriptor)
            { }

            /// <summary>
            /// The Initialise method can be overridden by any filter in the pipeline and is called when the filter is initialised.
            /// In this instance, it is used to connect to the signature databases that we'll read from for scan
            /// </summary>
            public override void Initialize()
            {
                FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialising filter. Opening databases for scan and compare...", null);
                compareController = new SignatureCompare(
                        ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbNew,
                        ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed,
                        ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbPlain,
                        ProcessDescriptor.LogProvider
                    );
                compareController.Open();

                FilterTrace(MethodBase.GetCurrentMethod().Name, "Opened", null);
            }

            /// <summary>
            /// The Cleanup method (if overridden) is called just before the filter dispose method is called, and prior to the Filter timing information being collated
            /// In this instance, it determines the ScanCbtChangesPlaintext variable in the ProcessDescriptor file sizes and disposes all database connections
            /// </summary>
            internal override void Cleanup()
            {
                // The changed-data total is read from the compare controller before it is
                // disposed, because disposal happens just below.
                ProcessDescriptor.FileSizes.Source.ScanCbtChangesPlaintext = compareController.GetChangedData();
                this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Setting ScanCbtChangesPlaintext to: " + ProcessDescriptor.FileSizes.Source.ScanCbtChangesPlaintext.ToString(), null);

                if (compareController != null)
                {
                    compareController.Dispose();
                }

                FilterTrace(MethodBase.GetCurrentMethod().Name, "Cleanup complete.", null);
            }

            /// <summary>
            /// DoWork abstract method is implemented by all derived filter classes.
            /// This method is the main worker method for the filter and is called iteratively after each block is read into the InQueue concurrent buffer/queue.
            /// Derived filters do not require any loop constructs as these are handled within the filter factory's
            /// 
            /// </summary>
            /// <returns>
            /// Integer containing the length of the block that was processed in this iteration. Used for calculating throughput and size statistics for timers
            /// </returns>
            protected override int DoWork()
            {
                //Get the next available buffer and exit from the loop if no bufers are available
                WorkingBuffer = InQueue.Dequeue();
                if (WorkingBuffer == null)
                {
                    FilterTrace("DoWork", "Exiting DoWork after breaking loop", null);
                    BreakLoop = true;
                    return 0;
                }

                //Check whether the buffer has any other encrypted blocks in it and then process it
                compareController.ProcessBlock(WorkingBuffer, Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(ProcessDescriptor.Treatments.PrimaryTreatment));

                return WorkingBuffer.Length;
            }
        }
        #endregion

        #region Incremental Absorb checksums
        /// <summary>
        /// Process the incremental scan checksums from  local to remote destination sync filter
        /// </summary>
        public class LocalRdIncAbsorbChecksums : Filter
        {
            private Signature signatureDatabase;

            /// <summary>
            /// Constructor of the local refactored delta filter
            /// </summary>
            /// <param name="processDescriptor">Process Descriptor with paths, keys, configurable and runtime settings</param>
            /// <param name="pipeDescriptor">Descriptor of the pipe that this filter will use to write its output to the pipeline</param>
            public LocalRdIncAbsorbChecksums(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
                : base(processDescriptor, pipeDescriptor)
            { }

            /// <summary>
            /// The Initialise method can be overridden by any filter in the pipeline and is called when the filter is initialised.
            /// In this instance, it is used to connect to the signature databases that we'll read from for scan
            /// </summary>
            public override void Initialize()
            {
                this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialising filter. Opening databases for absorb...", null);
                signatureDatabase = new Signature(ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbNew, ProcessDescriptor.LogProvider);
                signatureDatabase.Open(false);

                this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Opened", null);
            }

            /// <summary>
            /// The Cleanup method (if overridden) is called just before the filter dispose method is called, and prior to the Filter timing information being collated
            /// In this instance, it disposes the database connections
            /// </summary>
            internal override void Cleanup()
            {
                this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Entered filter cleanup...", null);

                if (signatureDatabase != null)
                {
                    signatureDatabase.Dispose();
                }

                this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Cleanup complete.", null);
            }

            /// <summary>
            /// DoWork abstract method is implemented by all derived filter classes.
            /// This method is the main worker method for the filter and is called iteratively after each block is read into the InQueue concurrent buffer/queue.
            /// Derived filters do not require any loop constructs as these are handled within the filter factory's
            /// 
            /// </summary>
            /// <returns>
            /// Integer containing the length of the block that was processed in this iteration. Used for calculating throughput and size statistics for timers
            /// </returns>
            protected override int DoWork()
            {
                //Get the next available buffer and exit from the loop if no bufers are available
                WorkingBuffer = InQueue.Dequeue();
                if (WorkingBuffer == null)
                {
                    FilterTrace("DoWork", "Exiting DoWork after breaking loop", null);
                    BreakLoop = true;
                    return 0;
                }

                //Process the block into the signature database
                signatureDatabase.ProcessSingleBlock(WorkingBuffer, !Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(ProcessDescriptor.Treatments.PrimaryTreatment), false, 0);

                OutQueue.Enqueue(WorkingBuffer);

                return WorkingBuffer.Length;
            }
        }
        #endregion

        #region Sandbox Full getBlock verification
        /// <summary>
        /// Constructor of the local refactored delta filter
        /// </summary>
        /// <param name="processDescriptor">Process Descriptor with paths, keys, configurable and runtime settings</param>
        /// <param name="pipeDescriptor">Descriptor of the pipe that this filter will use to write its output to the pipeline</param>
        public class LocalRdSandboxPlainChecksums : Filter
        {
            private MD5 md5Hasher;
            public LocalRdSandboxPlainChecksums(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
                : base(processDescriptor, pipeDescriptor)
            { }

            /// <summary>
            /// The Initialise method can be overridden by any filter in the pipeline and is called when the filter is initialised.
            /// In this instance, it is used to create a new MD5 object
            /// </summary>
            public override void Initialize()
            {
                FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialising filter", null);

                // One hasher is kept for the filter's lifetime and reused for every block.
                md5Hasher = MD5.Create();

                FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialised", null);
                base.Initialize();
            }


            /// <summary>
            /// DoWork abstract method is implemented by all derived filter classes.
            /// This method is the main worker method for the filter and is called iteratively after each block is read into the InQueue concurrent buffer/queue.
            /// Derived filters do not require any loop constructs as these are handled within the filter factory's
            /// 
            /// </summary>
            /// <returns>
            /// Integer containing the length of the block that was processed in this iteration. Used for calculating throughput and size statistics for timers
            /// </returns>
            protected override int DoWork()
            {
                //Get the next available buffer and exit from the loop if no bufers are available
                WorkingBuffer = InQueue.Dequeue();
                if (WorkingBuffer == null)
                {
                    FilterTrace("DoWork", "Exiting DoWork after breaking loop", null);
                    BreakLoop = true;
                    return 0;
                }

                //Take its checksum and compare it to the plaintext checksum that was to be expected
                byte[] blockSig = new byte[WorkingBuffer.Length - 1024];
                Buffer.BlockCopy(WorkingBuffer, 0, blockSig, 0, WorkingBuffer.Length - 1024);
                string actualDestHash = Checksums.HexStr(md5Hasher.ComputeHash(blockSig, 0, blockSig.Length));
                // The length prefix sits at the start of the trailer and is followed by the UTF-8
                // hash text. The hash must fit inside the buffer or BlockCopy throws.
                int len = BitConverter.ToInt32(WorkingBuffer, WorkingBuffer.Length - 1024);
                byte[] dbhBytes = new byte[len];
                Buffer.BlockCopy(WorkingBuffer, WorkingBuffer.Length - (1024 - 4), dbhBytes, 0, len);
                string dbDestHash = Encoding.UTF8.GetString(dbhBytes);

                // This is an ordinal, case-sensitive string comparison. The stored hash must use
                // the same hex casing that Checksums.HexStr produces, or every block fails.
                if (dbDestHash != actualDestHash)
                {
                    // The offset is read only for the trace and is taken from the last 8 bytes of
                    // the buffer, independent of the hash length.
                    long offSet = BitConverter.ToInt64(WorkingBuffer, WorkingBuffer.Length - 8);
                    FilterTrace("DoWork", "PLAIN CHECKSUM MISMATCH", null);
                    FilterTrace("DoWork", "Checksum from DB = " + dbDestHash, null);
                    FilterTrace("DoWork", "Checksum for block = " + actualDestHash, null);
                    FilterTrace("DoWork", "Offset = " + offSet.ToString(), null);
                    
                    // Any mismatch stops the pipeline with this error code, so no later block is
                    // checked or forwarded.
                    throw new Exception("ALTERR_VERIFICATION_SANDBOX_001");
                }

                if (ProcessDescriptor.Options.Restore)
                {
                    // Only the payload, without the 1024-byte trailer, goes downstream, and only
                    // when restoring. Otherwise the block is verified and dropped.
                    OutQueue.Enqueue(blockSig);
                }
            
                return WorkingBuffer.Length;
            }
        }

        #endregion
        #region Sandbox Treated getBlock verification

        public class LocalRdSandboxTreatedChecksums : Filter
        {
            private MD5 md5Hasher;
            public LocalRdSandboxTreatedChecksums(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
                : base(processDescriptor, pipeDescriptor)
            { }

            /// <summary>
            /// The Initialise method can be overridden by any filter in the pipeline and is called when the filter is initialised.
            /// In this instance, it is used to create a new MD5 object
            /// </summary>
            public override void Initialize()
            {
                FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialising filter", null);

                md5Hasher = MD5.Create();

                FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialised", null);
                base.Initialize();
            }
            /// <summary>
            /// DoWork abstract method is implemented by all derived filter classes.
            /// This method is the main worker method for the filter and is called iteratively after each block is read into the InQueue concurrent buffer/queue.
            /// Derived filters do not require any loop constructs as these are handled within the filter factory's
            /// 
            /// </summary>
            /// <returns>
            /// Integer containing the length of the block that was processed in this iteration. Used for calculating throughput and size statistics for timers
            /// </returns>
            protected override int DoWork()
            {
                //Get the next available buffer and exit from the loop if no bufers are available
                WorkingBuffer = InQueue.Dequeue();
                if (WorkingBuffer == null)
                {
                    FilterTrace("DoWork", "Exiting DoWork after breaking loop", null);
                    BreakLoop = true;
                    return 0;
                }


                // The payload is also everything except the last 1024 bytes here, but the hash
                // record starts 512 bytes from the end rather than 1024. For a 5120-byte buffer
                // the payload is bytes 0 to 4095, the length is at 4608, the hash text starts at
                // 4612, and the offset is at 5112.
                byte[] blockSig = new byte[WorkingBuffer.Length - 1024];
                Buffer.BlockCopy(WorkingBuffer, 0, blockSig, 0, WorkingBuffer.Length - 1024);
                string actualDestHash = Checksums.HexStr(md5Hasher.ComputeHash(blockSig, 0, blockSig.Length));
                int len = BitConverter.ToInt32(WorkingBuffer, WorkingBuffer.Length - 512);
                byte[] dbhBytes = new byte[len];
                Buffer.BlockCopy(WorkingBuffer, WorkingBuffer.Length - (512 - 4), dbhBytes, 0, len);
                string dbDestHash = Encoding.UTF8.GetString(dbhBytes);

                if (dbDestHash != actualDestHash)
                {
                    long offSet = BitConverter.ToInt64(WorkingBuffer, WorkingBuffer.Length - 8);
                    FilterTrace("DoWork", "TREATED CHECKSUM MISMATCH", null);
                    FilterTrace("DoWork", "Checksum from DB = " + dbDestHash, null);
                    FilterTrace("DoWork", "Checksum for block = " + actualDestHash, null);
                    FilterTrace("DoWork", "Offset = " + offSet.ToString(), null);

                    // A mismatch stops the pipeline with this error code.
                    throw new Exception("ALTERR_VERIFICATION_SANDBOX_002");
                }

                if (ProcessDescriptor.Options.Restore ||
                    ProcessDescriptor.Details.DebugVerification)
                {
                   // Unlike the plain sandbox filter, this forwards the whole buffer including its
                   // 1024-byte trailer. It does so for a restore or for debug verification.
                   OutQueue.Enqueue(WorkingBuffer);
                }

                return WorkingBuffer.Length;

            }
        }
        #endregion
        #region Full GetBlock Testing!!
        /// <summary>
        /// Constructor of the local refactored delta filter
        /// </summary>
        /// <param name="processDescriptor">Process Descriptor with paths, keys, configurable and runtime settings</param>
        /// <param name="pipeDescriptor">Descriptor of the pipe that this filter will use to write its output to the pipeline</param>
        public class LocalRdHarnessFullTreatedChecksums : Filter
        {
            private Signature signatureDatabase;
            private bool treated;

            public LocalRdHarnessFullTreatedChecksums(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
                : base(processDescriptor, pipeDescriptor)
            { }

            /// <summary>
            /// The Initialise method can be overridden by any filter in the pipeline and is called when the filter is initialised.
            /// In this instance, it is used to connect to the signature database that we'll read from to verify
            /// </summary>
            public override void Initialize()
            {
                FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialising filter. Opening databases...", null);
                // This is decided from the restore treatment, not the primary treatment the backup
                // filters use.
                treated = !Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(ProcessDescriptor.Treatments.RestoreTreatment);
                signatureDatabase = new Signature(ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed, ProcessDescriptor.LogProvider);
                signatureDatabase.Open(true);

                FilterTrace(MethodBase.GetCurrentMethod().Name, "Opened", null);
            }

            /// <summary>
            /// The Cleanup method (if overridden) is called just before the filter dispose method is called, and prior to the Filter timing information being collated
            /// In this instance, it disposes the database connections
            /// </summary>
            internal override void Cleanup()
            {
                this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Entered filter cleanup...", null);

                if (signatureDatabase != null)
                {
                    signatureDatabase.Dispose();
                }

                this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Cleanup complete.", null);
            }

            /// <summary>
            /// DoWork abstract method is implemented by all derived filter classes.
            /// This method is the main worker method for the filter and is called iteratively after each block is read into the InQueue concurrent buffer/queue.
            /// Derived filters do not require any loop constructs as these are handled within the filter factory's
            /// 
            /// </summary>
            /// <returns>
            /// Integer containing the length of the block that was processed in this iteration. Used for calculating throughput and size statistics for timers
            /// </returns>
            protected override int DoWork()
            {
                //Get the next available buffer and exit from the loop if no bufers are available
                WorkingBuffer = InQueue.Dequeue();
                if (WorkingBuffer == null)
                {
                    FilterTrace("DoWork", "Exiting DoWork after breaking loop", null);
                    BreakLoop = true;
                    return 0;
                }

                //Verify the block against the next hash in the signature database
                signatureDatabase.VerifyNextHash(WorkingBuffer, !treated);

                // Blocks are forwarded only for a treated restore with debug verification on.
                // Otherwise they are verified and dropped.
                if (treated && ProcessDescriptor.Details.DebugVerification)
                {
                    OutQueue.Enqueue(WorkingBuffer);
                }

                return WorkingBuffer.Length;
            }
        }
        #endregion
        #region PLAIN GetBlock Testing
        /// <summary>
        /// Constructor of the local refactored delta filter
        /// </summary>
        /// <param name="processDescriptor">Process Descriptor with paths, keys, configurable and runtime settings</param>
        /// <param name="pipeDescriptor">Descriptor of the pipe that this filter will use to write its output to the pipeline</param>
        public class LocalRdHarnessFullPlaintextChecksums : Filter
        {
            private Signature signatureDatabase;
            public LocalRdHarnessFullPlaintextChecksums(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
                : base(processDescriptor, pipeDescriptor)
            { }

            /// <summary>
            /// The Initialise method can be overridden by any filter in the pipeline and is called when the filter is initialised.
            /// In this instance, it is used to connect to the signature database that we'll read from for verification
            /// </summary>
            public override void Initialize()
            {
                FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialising filter. Opening databases...", null);
                
                signatureDatabase = new Signature(ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed, ProcessDescriptor.LogProvider);
                signatureDatabase.Open(true);


                FilterTrace(MethodBase.GetCurrentMethod().Name, "Opened", null);

            }

            /// <summary>
            /// The Cleanup method (if overridden) is called just before the filter dispose method is called, and prior to the Filter timing information being collated
            /// In this instance, it disposes the database connections
            /// </summary>
            internal override void Cleanup()
            {
                this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Entered filter cleanup...", null);

                if (signatureDatabase != null)
            {
                    signatureDatabase.Dispose();
                }

                this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Cleanup complete.", null);
            }

            /// <summary>
            /// DoWork abstract method is implemented by all derived filter classes.
            /// This method is the main worker method for the filter and is called iteratively after each block is read into the InQueue concurrent buffer/queue.
            /// Derived filters do not require any loop constructs as these are handled within the filter factory's
            /// 
            /// </summary>
            /// <returns>
            /// Integer containing the length of the block that was processed in this iteration. Used for calculating throughput and size statistics for timers
            /// </returns>
            protected override int DoWork()
            {
                //Get the next available buffer and exit from the loop if no bufers are available
                WorkingBuffer = InQueue.Dequeue();
                if (WorkingBuffer == null)
                {
                    FilterTrace("DoWork", "Exiting DoWork after breaking loop", null);
                    BreakLoop = true;
                    return 0;
                }

                //Verify the block against the next hash in the signature database
                signatureDatabase.VerifyNextHash(WorkingBuffer, true);

                return WorkingBuffer.Length;
            }
        }
        #endregion
        #region TREATED Restore Testing
        /// <summary>
        /// Constructor of the local refactored delta filter
        /// </summary>
        /// <param name="processDescriptor">Process Descriptor with paths, keys, configurable and runtime settings</param>
        /// <param name="pipeDescriptor">Descriptor of the pipe that this filter will use to write its output to the pipeline</param>
        public class LocalRdHarnessVersionTreatedChecksums : Filter
        {
            private Restore restoreDatabase;
            private bool treated;
            private MD5 md5Hasher;
            public LocalRdHarnessVersionTreatedChecksums(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
                : base(processDescriptor, pipeDescriptor)
            { }

            /// <summary>
            /// The Initialise method can be overridden by any filter in the pipeline and is called when the filter is initialised.
            /// In this instance, it is used to connect to the restore database
            /// </summary>
            public override void Initialize()
            {
                FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialising filter. Opening databases...", null);
                treated = !Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(ProcessDescriptor.Treatments.RestoreTreatment);
                FilterTrace(MethodBase.GetCurrentMethod().Name, "Set treated = " + treated.ToString(), null);
                string dbName = ProcessDescriptor.FileNames.Source.TempFolder.RestoreDb;
                restoreDatabase = new Restore(dbName, ProcessDescriptor.TimestampProvider, ProcessDescriptor.LogProvider);
                restoreDatabase.Open(true);
                // One hasher is reused for every block.
                md5Hasher = MD5.Create();

                FilterTrace(MethodBase.GetCurrentMethod().Name, "Opened", null);
            }

            /// <summary>
            /// The Cleanup method (if overridden) is called just before the filter dispose method is called, and prior to the Filter timing information being collated
            /// In this instance, it disposes the database connections
            /// </summary>
            internal override void Cleanup()
            {
                this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Entered filter cleanup...", null);

                if (restoreDatabase != null)
                {
                    restoreDatabase.Dispose();
                }

                this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Cleanup complete.", null);
            }

            /// <summary>
            /// DoWork abstract method is implemented by all derived filter classes.
            /// This method is the main worker method for the filter and is called iteratively after each block is read into the InQueue concurrent buffer/queue.
            /// Derived filters do not require any loop constructs as these are handled within the filter factory's
            /// 
            /// </summary>
            /// <returns>
            /// Integer containing the length of the block that was processed in this iteration. Used for calculating throughput and size statistics for timers
            /// </returns>
            protected override int DoWork()
            {
                //Get the next available buffer and exit from the loop if no bufers are available
                WorkingBuffer = InQueue.Dequeue();
                if (WorkingBuffer == null)
                {
                    FilterTrace("DoWork", "Exiting DoWork after breaking loop", null);
                    BreakLoop = true;
                    return 0;
                }

                // Without a version timestamp, blocks pass unchecked but are still counted.
                if (ProcessDescriptor.Timestamps.VersionTimestamp.HasValue)
                {
                    // Each call takes the next offset for the version, so one lookup is consumed
                    // per block. Blocks must arrive in the same order the restore database returns
                    // them. The first character of the timestamp extension is dropped before the
                    // lookup.
                    RestoreLookup lookup = restoreDatabase.VerificationGetNextOffsetForTimestamp(ProcessDescriptor.TimestampProvider.GetDateTimeExtension(ProcessDescriptor.Timestamps.VersionTimestamp.Value).Substring(1));
                    
                    string blockHash = Checksums.HexStr(md5Hasher.ComputeHash(WorkingBuffer, 0, WorkingBuffer.Length));
                    // The hash of the whole buffer is compared to the treated hash with an
                    // ordinal, case-sensitive comparison.
                    if (blockHash != lookup.TreatedHash)
                    {
                        // A mismatch stops the pipeline with this error code.
                        throw new Exception("ALTERR_VERIFICATION_511");
                    }
                }

                // Blocks are forwarded only when the restore treatment is not plaintext and debug
                // verification is on. Otherwise they are dropped after the check.
                if (treated && ProcessDescriptor.Details.DebugVerification)
                {
                    OutQueue.Enqueue(WorkingBuffer);
                }

                return WorkingBuffer.Length;
            }
        }
        #endregion

        #region PLAIN Restore Testing
        /// <summary>
        /// Constructor of the local refactored delta filter
        /// </summary>
        /// <param name="processDescriptor">Process Descriptor with paths, keys, configurable and runtime settings</param>
        /// <param name="pipeDescriptor">Descriptor of the pipe that this filter will use to write its output to the pipeline</param>
        public class LocalRdHarnessVersionPlaintextChecksums : Filter
        {
            private Restore restoreDatabase;
            private MD5 md5Hasher;

            public LocalRdHarnessVersionPlaintextChecksums(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
                : base(processDescriptor, pipeDescriptor)
            { }

            /// <summary>
            /// The Initialise method can be overridden by any filter in the pipeline and is called when the filter is initialised.
            /// In this instance, it is used to connect to the restore databases
            /// </summary>
            public override void Initialize()
            {
                FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialising filter. Opening databases...", null);

                string dbName = ProcessDescriptor.FileNames.Source.TempFolder.RestoreDb;
                restoreDatabase = new Restore(dbName, ProcessDescriptor.TimestampProvider, ProcessDescriptor.LogProvider);
                restoreDatabase.Open(true);
                md5Hasher = MD5.Create();

                FilterTrace(MethodBase.GetCurrentMethod().Name, "Opened", null);
            }

            /// <summary>
            /// The Cleanup method (if overridden) is called just before the filter dispose method is called, and prior to the Filter timing information being collated
            /// In this instance, it disposes the database connections
            /// </summary>
            internal override void Cleanup()
            {
                this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Entered filter cleanup...", null);

                if (restoreDatabase != null)
                {
                    restoreDatabase.Dispose();
                }

                this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Cleanup complete.", null);
            }

            /// <summary>
            /// DoWork abstract method is implemented by all derived filter classes.
            /// This method is the main worker method for the filter and is called iteratively after each block is read into the InQueue concurrent buffer/queue.
            /// Derived filters do not require any loop constructs as these are handled within the filter factory's
            /// 
            /// </summary>
            /// <returns>
            /// Integer containing the length of the block that was processed in this iteration. Used for calculating throughput and size statistics for timers
            /// </returns>
            protected override int DoWork()
            {
                //Get the next available buffer and exit from the loop if no bufers are available
                WorkingBuffer = InQueue.Dequeue();
                if (WorkingBuffer == null)
                {
                    FilterTrace("DoWork", "Exiting DoWork after breaking loop", null);
                    BreakLoop = true;
                    return 0;
                }

                // Without a version timestamp, blocks are counted but not checked.
                if (ProcessDescriptor.Timestamps.VersionTimestamp.HasValue)
                {
                    // Each call consumes the next offset for the version, so blocks must arrive in
                    // the order the restore database returns them. The first character of the
                    // timestamp extension is dropped before the lookup.
                    RestoreLookup lookup = restoreDatabase.VerificationGetNextOffsetForTimestamp(ProcessDescriptor.TimestampProvider.GetDateTimeExtension(ProcessDescriptor.Timestamps.VersionTimestamp.Value).Substring(1));
                    
                    string blockHash = Checksums.HexStr(md5Hasher.ComputeHash(WorkingBuffer, 0, WorkingBuffer.Length));
                    // The hash of the whole buffer is compared to the plain hash, ordinal and
                    // case-sensitive.
                    if (blockHash != lookup.PlainHash)
                    {
                        // A mismatch stops the pipeline with this error code. This filter never
                        // forwards blocks.
                        throw new Exception("ALTERR_VERIFICATION_512");
                    }
                }

                return WorkingBuffer.Length;
            }
        }
        #endregion
        #region Dump Verification Testing
        /// <summary>
        /// Constructor of the local refactored delta filter
        /// </summary>
        /// <param name="processDescriptor">Process Descriptor with paths, keys, configurable and runtime settings</param>
        /// <param name="pipeDescriptor">Descriptor of the pipe that this filter will use to write its output to the pipeline</param>
        public class LocalRdDumpVerificationChecksums : Filter
        {
            private Signature signatureDatabase;
            private Delta deltaDatabase;
            private MD5 md5Hasher;
            public LocalRdDumpVerificationChecksums(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
                : base(processDescriptor, pipeDescriptor)
            { }

            public override void Initialize()
            {
                FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialising filter. Opening databases...", null);
                md5Hasher = MD5.Create();
                signatureDatabase = new Signature(ProcessDescriptor.FileNames.Offsite.TempFolder.SignatureDbSeedForDumpVerification, ProcessDescriptor.LogProvider);
                signatureDatabase.Open(true);

                deltaDatabase = new Delta(ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbCombined, ProcessDescriptor.LogProvider);
                deltaDatabase.Open(true);

                FilterTrace(MethodBase.GetCurrentMethod().Name, "Opened", null);
            }

            /// <summary>
            /// The Cleanup method (if overridden) is called just before the filter dispose method is called, and prior to the Filter timing information being collated
            /// In this instance, it disposes the database connections
            /// </summary>
            internal override void Cleanup()
            {
                this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Entered filter cleanup...", null);

                if (signatureDatabase != null)
                {
                    signatureDatabase.Dispose();
                }

                if (deltaDatabase != null)
                {
                    deltaDatabase.Dispose();
                }

                this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Databases disposed", null);
            }

            /// <summary>
            /// DoWork abstract method is implemented by all derived filter classes.
            /// This method is the main worker method for the filter and is called iteratively after each block is read into the InQueue concurrent buffer/queue.
            /// Derived filters do not require any loop constructs as these are handled within the filter factory's
            /// Dump Verification is a byte range iteration start to finish. We don't know it the dump file was at any particular version as we don't have a name we can trust, so it's simply full-on byte-range iteration
            /// 
            /// </summary>
            /// <returns>
            /// Integer containing the length of the block that was processed in this iteration. Used for calculating throughput and size statistics for timers
            /// </returns>
            protected override int DoWork()
            {
                //Get the next available buffer and exit from the loop if no bufers are available
                foreach (DeltaEntry DeltaDBEntry in deltaDatabase.LoopDelta())
                {
                    WorkingBuffer = InQueue.Dequeue();
                    // If the queue runs out before the delta entries do, the filter stops and the
                    // remaining entries go unchecked.
                    if (WorkingBuffer == null)
                    {
                        FilterTrace("DoWork", "Exiting DoWork after breaking loop", null);
                        BreakLoop = true;
                        return 0;
                    }

                    string blockHash = Checksums.HexStr(md5Hasher.ComputeHash(WorkingBuffer, 0, WorkingBuffer.Length));
                    string dbPlainHash, dbTreatedHash;

                    // The stored hashes are looked up by the entry's original offset rather than
                    // by position in the dump.
                    signatureDatabase.GetVerificationHashesForOffSet(DeltaDBEntry.OrigOffset, out dbPlainHash, out dbTreatedHash);


                    // Only the treated hash is compared, and case is ignored here, unlike the
                    // sandbox and version filters. The plain hash is fetched only for the trace.
                    if (!dbTreatedHash.Equals(blockHash, StringComparison.OrdinalIgnoreCase))
                    {
                        FilterTrace("DoWork", "DUMP FILE VERIFICATION MISMATCH AT OFFSET: " + DeltaDBEntry.OrigOffset.ToString(), null);
                        FilterTrace("DoWork", "Calculated hash: " + blockHash, null);
                        FilterTrace("DoWork", "Treated Hash from signature DB: " + dbTreatedHash, null);
                        FilterTrace("DoWork", "Plain Hash from signature DB: " + dbPlainHash, null);
                        // A mismatch stops the pipeline with this error code.
                        throw new Exception("ALTERR_VERIFICATION_008");
                    }

                    OutQueue.Enqueue(WorkingBuffer);
                }

                // Once every delta entry has been matched, the loop is ended and 0 is returned.
                // Throughput is therefore not counted per block for this filter.
                BreakLoop = true;
                return 0;
            }
        }
        #endregion
    }
}
