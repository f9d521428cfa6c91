/*
 * Runs each data buffer through parallel lanes of compression and encryption filters, used both
 * when backing up and when restoring. Splitter builds the lanes from the process options and deals
 * incoming buffers to them in turn. Aggregator reads the last queue of every lane in the same
 * rotation and forwards each result, and can record a verification signature for every block. Each
 * lane filter puts out one buffer for each buffer it takes in, so the two matching rotations keep
 * the output in input order. Splitter.Initialize must run before Aggregator, because it publishes
 * the lane queues on the PipeDescriptor.
 */
using Lannoto.Base.Errors;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.Queues;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.V6DT.Databases;
using Lannoto.Providers.V6DT.Pipes;
using Lannoto.Resources.Strings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using DataTransferTreatment = Lannoto.Contracts.Data.DataTransfer.Treatment;

namespace Lannoto.Providers.V6DT.Filters {
	class Treatment {
		/// <summary>
		/// Fans one input queue out to Splitcount lanes, each a chain of Encrypt and Compress
		/// filters linked by queues of its own.
		/// </summary>
		public class Splitter : Filter {
			/// <summary>
			/// One filter chain per lane; every lane holds the same filters in the same order.
			/// </summary>
			private List<List<Filter>> filterLists;
			/// <summary>
			/// Queues for each lane. Queue j feeds filter j and queue j+1 takes its output, so each
			/// lane has one queue more than it has filters.
			/// </summary>
			private List<List<BlockingQueue<Byte[]>>> queueLists;
			/// <summary>
			/// Lane that gets the next dequeued buffer; it wraps to 0 after the last lane.
			/// </summary>
			private Int32 counter;

			/// <summary>
			/// Appends one Encrypt filter to the end of every lane. These helpers run after the
			/// lane lists exist, so the call order here sets the filter order.
			/// </summary>
			private void AddEncFilters() {
				for (Int32 i = 0; i < this.ProcessDescriptor.Details.Splitcount; i++) {
					Treatment.Encrypt enc = new Treatment.Encrypt(this.ProcessDescriptor, this.PipeDescriptor);
					this.filterLists[i].Add(enc);
					enc.Initialize();
				}
			}

			private void AddCompFilters() {
				for (Int32 i = 0; i < this.ProcessDescriptor.Details.Splitcount; i++) {
					Treatment.Compress comp = new Treatment.Compress(this.ProcessDescriptor, this.PipeDescriptor);
					this.filterLists[i].Add(comp);
					comp.Initialize();
				}
			}

			public Splitter(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
				: base(processDescriptor, pipeDescriptor) {
			}

			/// <summary>
			/// Restore, Verification and Flr use the restore treatment; otherwise Offsite picks the
			/// offsite treatment, else the primary one. Restore-type lanes are Encrypt (decrypting)
			/// then Compress (decompressing); backup lanes are Compress then Encrypt, so one undoes
			/// the other. For example, a backup with Splitcount 3 and both treatments gives each
			/// lane q0 → Compress → q1 → Encrypt → q2.
			/// </summary>
			public override void Initialize() {
				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialising filter");
				this.filterLists = new List<List<Filter>>();
				this.queueLists = new List<List<BlockingQueue<Byte[]>>>();
				this.counter = 0;

				// set treatment
				DataTransferTreatment.TreatmentType treatment =
					this.ProcessDescriptor.Options.Restore || this.ProcessDescriptor.Options.Verification || this.ProcessDescriptor.Options.Flr ? this.ProcessDescriptor.Treatments.RestoreTreatment :
					this.ProcessDescriptor.Options.Offsite ? this.ProcessDescriptor.Treatments.OffsiteTreatment :
					this.ProcessDescriptor.Treatments.PrimaryTreatment;
				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Treatment set as: " + treatment.ToString());

				// create list of lists
				for (Int32 i = 0; i < this.ProcessDescriptor.Details.Splitcount; i++) this.filterLists.Add(new List<Filter>());
				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Splitcount = " + this.ProcessDescriptor.Details.Splitcount.ToString());

				// if restore, encrypt first, otherwise compress first
				if (this.ProcessDescriptor.Options.Restore || this.ProcessDescriptor.Options.Verification || this.ProcessDescriptor.Options.Flr) {
					if (DataTransferTreatment.IsEncrypted(treatment)) {
						this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Adding encryption filters");
						this.AddEncFilters();
					}
				}

				// add compression
				if (DataTransferTreatment.IsCompressed(treatment)) {
					this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Adding compression filters");
					this.AddCompFilters();
				}

				// if not restore, encrypt
				if (!this.ProcessDescriptor.Options.Restore && !this.ProcessDescriptor.Options.Verification && !this.ProcessDescriptor.Options.Flr) {
					if (DataTransferTreatment.IsEncrypted(treatment)) {
						this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Adding encryption filters");
						this.AddEncFilters();
					}
				}

				// create queue lists
				for (Int32 i = 0; i < this.ProcessDescriptor.Details.Splitcount; i++) {
					List<BlockingQueue<Byte[]>> queueList = new List<BlockingQueue<Byte[]>>();
					// Queue count comes from lane 0 alone, which works because every lane was
					// given the same filters. Each queue is built with the argument 4.
					for (Int32 j = 0; j < this.filterLists[0].Count + 1; j++) {
						queueList.Add(new BlockingQueue<Byte[]>(4));
					}
					this.queueLists.Add(queueList);
				}

				// get last queues mentioned
				this.PipeDescriptor.SplitterQueues = this.ListLastInQueues();

				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialised");
			}

			/// <summary>
			/// Collects the final queue of every lane in lane order; Aggregator reads these through
			/// PipeDescriptor.SplitterQueues.
			/// </summary>
			private List<BlockingQueue<Byte[]>> ListLastInQueues() {
				List<BlockingQueue<Byte[]>> queues = new List<BlockingQueue<Byte[]>>();

				for (Int32 i = 0; i < this.ProcessDescriptor.Details.Splitcount; i++) {
					queues.Add(this.queueLists[i][this.queueLists[i].Count - 1]);
				}

				return queues;
			}


			/// <summary>
			/// Wires filter j of each lane between that lane's queues j and j+1. Only the splitter
			/// itself is attached to the outer in and out queues.
			/// </summary>
			public override void Attach(BlockingQueue<Byte[]> inQueue, BlockingQueue<Byte[]> outQueue) {
				Int32 counter = 0;
				foreach (List<Filter> list in this.filterLists) {
					Int32 counter2 = 0;
					foreach (Filter filter in list) {
						filter.Attach(this.queueLists[counter][counter2], this.queueLists[counter][counter2 + 1]);
						counter2++;
					}
					counter++;
				}
				base.Attach(inQueue, outQueue);
			}

			/// <summary>
			/// Starts all lane filters before the splitter's own loop, so a lane is running before
			/// buffers are dealt to it.
			/// </summary>
			public override void Start() {
				foreach (List<Filter> list in this.filterLists)
					foreach (Filter filter in list)
						filter.Start();

				base.Start();
			}

			/// <summary>
			/// With join set, stops at the first close that fails and returns false. Without it,
			/// closes the splitter and every lane filter and returns true. The splitter closes
			/// first, then lane filters in lane order.
			/// </summary>
			public override Boolean CloseQueue(Boolean join) {
				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Closing queue on splitter. Join = " + join.ToString());
				if (join) {
					if (!base.CloseQueue(true)) return false;
				} else {
					base.CloseQueue(false);
				}
				foreach (List<Filter> list in this.filterLists)
					foreach (Filter filter in list) {
						if (join) {
							if (!filter.CloseQueue(true)) return false;
						} else {
							filter.CloseQueue(false);
						}
					}
				// On the join path the result is whatever Join(1000) gives once all queues are
				// closed.
				return join ? this.Join(1000) : true;
			}

			/// <summary>
			/// Waits for every lane filter and then for the splitter.
			/// </summary>
			public override void Join() {
				foreach (List<Filter> list in this.filterLists)
					foreach (Filter filter in list)
						filter.Join();
				base.Join();
			}

			/// <summary>
			/// Reports the first exception found, checking lane filters in lane order before the
			/// splitter's own.
			/// </summary>
			public override Exception GetException() {
				foreach (List<Filter> list in this.filterLists)
					foreach (Filter filter in list) {
						Exception ex = filter.GetException();
						if (ex != null) return ex;
					}
				return base.GetException();
			}

			/// <summary>
			/// A null from the input queue ends the loop without passing anything into the lanes.
			/// Otherwise the buffer goes into queue 0 of the current lane and its length is
			/// returned.
			/// </summary>
			protected override Int32 DoWork() {
				this.WorkingBuffer = this.InQueue.Dequeue();
				if (this.WorkingBuffer == null) {
					this.BreakLoop = true;
					return 0;
				}
				this.queueLists[this.counter++][0].Enqueue(this.WorkingBuffer);
				// Round robin: with 3 lanes, buffers b0, b1, b2, b3 go to lanes 0, 1, 2, 0.
				if (this.counter >= this.queueLists.Count) this.counter = 0;
				return this.WorkingBuffer.Length;
			}

		}

		/// <summary>
		/// Merges the lanes back into one output queue by reading the published splitter queues in
		/// the order Splitter used to fill them.
		/// </summary>
		public class Aggregator : Filter {
			private Int32 counter;
			/// <summary>
			/// Indexes of lanes that have already returned null; each lane is recorded once.
			/// </summary>
			private List<Int32> closedQueues;
			private Databases.Signature verificationSignatures;
			/// <summary>
			/// Set only for a backup-type run (not Restore, Verification or Flr) with ReverseDelta,
			/// in which case each forwarded block is also passed to the verification signature
			/// database.
			/// </summary>
			private Boolean verificationRequired;

			public Aggregator(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
				: base(processDescriptor, pipeDescriptor) {
			}

			public override void Initialize() {
				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialising filter");

				// set up
				this.counter = 0;
				this.closedQueues = new List<Int32>();
				this.verificationRequired = !this.ProcessDescriptor.Options.Restore && !this.ProcessDescriptor.Options.Verification && !this.ProcessDescriptor.Options.Flr && this.ProcessDescriptor.Options.ReverseDelta;
				if (this.verificationRequired) {
					this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Verification is required for this aggregator");
					this.verificationSignatures = new Signature(this.ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbVerification, ProcessDescriptor.LogProvider);
					// The verification database is opened once here and disposed in Cleanup.
					this.verificationSignatures.Open(false);
				}

				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialised");
			}

			internal override void Cleanup() {
				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Entered filter cleanup...");

				if (this.verificationRequired && this.verificationSignatures != null) this.verificationSignatures.Dispose();

				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Cleanup complete.");
			}

			/// <summary>
			/// Resuming is allowed only at a whole multiple of THE_128K; any other offset throws
			/// with the offset in the message.
			/// </summary>
			public override void Resume(Int64 offset) {
				// check whether offset is divisible by 128K
				if ((offset % Constants.Memory.THE_128K) != 0) {
					throw new Exception("ALTERR_DATA_FILTER_743|^|" + offset.ToString());
				}

				// determine rowid
				Int64 rowid = offset / Constants.Memory.THE_128K;
				// Row ids start at 1 for the block at offset 0, so resuming at offset 3 × THE_128K
				// gives rowid 4, and rows from 4 onward are deleted before the base resume.
				rowid++;

				// wipe verification database
				Int32 deleted = this.verificationSignatures.DeleteFromRowid(rowid);
				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Deleted " + deleted.ToString() + " rows from verification database, from row id " + rowid.ToString());

				base.Resume(offset);
			}

			public override Boolean CloseQueue(Boolean join) {
				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Closing queue on aggregator. Join = " + join.ToString());
				// Closes every lane's final queue so that the reads in DoWork stop waiting.
				foreach (BlockingQueue<Byte[]> q in this.PipeDescriptor.SplitterQueues) {
					q.Close();
				}
				// Need to close the restore queue as the restore "join" does not join restore streams
				if (ProcessDescriptor.Options.Flr) {
					OutQueue.Enqueue(null);
					OutQueue.Close();
				}
				return join ? this.Join(1000) : true;
			}

			/// <summary>
			/// Reads one lane per call in rotation. A data buffer is forwarded and its length
			/// returned; a null marks that lane done, and the call returns 0.
			/// </summary>
			protected override Int32 DoWork() {
				Int32 size = 0;
				this.WorkingBuffer = this.PipeDescriptor.SplitterQueues[this.counter].Dequeue();
				if (this.WorkingBuffer != null) {
					// verification
					if (this.verificationRequired) this.verificationSignatures.ProcessSingleBlock(this.WorkingBuffer, true, true, 0);
					size = this.WorkingBuffer.Length;
					this.OutQueue.Enqueue(this.WorkingBuffer);
				} else {
					if (!this.closedQueues.Contains(this.counter)) this.closedQueues.Add(this.counter);
					// The loop ends only when every lane has yielded null, so a lane that finishes
					// early does not cut off the others.
					if (this.closedQueues.Count == this.PipeDescriptor.SplitterQueues.Count) this.BreakLoop = true;
				}
				this.counter++;
				if (this.counter >= this.PipeDescriptor.SplitterQueues.Count) this.counter = 0;
				return size;
			}
		}


		/// <summary>
		/// Encrypts buffers on backup and decrypts them on restore-type runs with AES. Each
		/// encrypted buffer has a 12-byte header: bytes 0–3 hold the ciphertext length, 4–7 the
		/// original size, and 8–11 the length of the plaintext that was encrypted.
		/// </summary>
		internal class Encrypt : Filter {

			private Byte[] encBuffer;
			private MemoryStream memStream;
			private CryptoStream cryptoStream;
			private Aes encAlgorithm;
			private Byte[] encryptedSizeBytes, decryptedSizeBytes, originalSizeBytes;
			private Int32 decryptedSize, encryptedSize;
			private Boolean decrypt;
			private Boolean buffersAreCompressed;
			private Boolean sandboxVerification;

			public Encrypt(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
				: base(processDescriptor, pipeDescriptor) {
			}

			public override void Initialize() {
				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialising filter");
				// salt placeholder
				PasswordDeriveBytes db = new PasswordDeriveBytes(this.ProcessDescriptor.Treatments.Password, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
				this.encAlgorithm = Aes.Create();
				// Key and IV are the first and next 16 bytes derived from the treatment password,
				// so every buffer uses the same key and IV.
				this.encAlgorithm.Key = db.GetBytes(16);
				this.encAlgorithm.IV = db.GetBytes(16);
				this.encBuffer = new Byte[Constants.Memory.TEN_MB];

				this.decrypt = this.ProcessDescriptor.Options.Restore || this.ProcessDescriptor.Options.Verification || this.ProcessDescriptor.Options.Flr;
				DataTransferTreatment.TreatmentType treatment =
					this.decrypt ? this.ProcessDescriptor.Treatments.RestoreTreatment :
					this.ProcessDescriptor.Options.Offsite ? this.ProcessDescriptor.Treatments.OffsiteTreatment :
					this.ProcessDescriptor.Treatments.PrimaryTreatment;
				// Only backup runs read the compressed-frame header; this is true when the chosen
				// treatment compresses, or when an offsite run has a compressed primary treatment.
				this.buffersAreCompressed = !this.decrypt && (DataTransferTreatment.IsCompressed(treatment) || (this.ProcessDescriptor.Options.Offsite && DataTransferTreatment.IsCompressed(this.ProcessDescriptor.Treatments.PrimaryTreatment)));
				// With sandbox verification on a restore-type run, every input carries a 1024-byte
				// trailer that is removed before decrypting and copied back onto the output.
				this.sandboxVerification =
					this.decrypt &&
					this.ProcessDescriptor.Options.SandboxVerification &&
					this.ProcessDescriptor.Options.ReverseDelta;

				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Decrypt = " + this.decrypt.ToString());
				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Treatment = " + treatment.ToString());
				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Buffers are compressed = " + this.buffersAreCompressed.ToString());
				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Sandbox Verification = " + this.sandboxVerification.ToString());

				// The header byte arrays are needed only when encrypting.
				if (!this.decrypt) {
					this.encryptedSizeBytes = new Byte[4];
					this.decryptedSizeBytes = new Byte[4];
					this.originalSizeBytes = new Byte[4];
				}

				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialised");
			}

			/// <summary>
			/// A new CryptoStream is built for every buffer because FlushFinalBlock finishes a
			/// stream. It writes into the fixed encBuffer, which cannot grow past that array.
			/// </summary>
			private void InitCrypt() {
				if (this.cryptoStream != null) this.cryptoStream.Close();
				if (this.memStream != null) this.memStream.Close();
				this.memStream = new MemoryStream(this.encBuffer);
				this.cryptoStream = new CryptoStream(this.memStream, this.decrypt ? this.encAlgorithm.CreateDecryptor() : this.encAlgorithm.CreateEncryptor(), CryptoStreamMode.Write);
				// Encryption writes after byte 12, leaving room for the header. Decryption writes
				// plaintext from byte 0, so the final Position equals the decrypted length.
				this.memStream.Seek(this.decrypt ? 0 : 12, SeekOrigin.Begin);
			}

			internal override void Cleanup() {
				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Entered filter cleanup...");
				if (this.cryptoStream != null) this.cryptoStream.Close();
				if (this.memStream != null) this.memStream.Close();
				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Cleanup comeplete.");
			}

			protected override Int32 DoWork() {
				this.WorkingBuffer = this.InQueue.Dequeue();

				// break if flagged
				if (this.WorkingBuffer == null) {
					this.BreakLoop = true;
					return 0;
				}

				// initialise crypto components
				this.InitCrypt();

				if (this.decrypt) {
					Byte[] workBuffer;
					if (this.sandboxVerification) {
						// Strips the 1024-byte trailer so that header checks and decryption see
						// only the frame.
						workBuffer = new Byte[this.WorkingBuffer.Length - 1024];
						Buffer.BlockCopy(this.WorkingBuffer, 0, workBuffer, 0, workBuffer.Length);
					} else {
						workBuffer = this.WorkingBuffer;
					}

					this.decryptedSize = BitConverter.ToInt32(workBuffer, 8);
					this.encryptedSize = BitConverter.ToInt32(workBuffer, 0);

					// The header's ciphertext length plus the 12 header bytes must equal the frame
					// length; otherwise Enforce fails with both values.
					Enforce.Condition(this.encryptedSize + 12 == workBuffer.Length,
						"ALTERR_DATA_FILTER_750|^|" + this.PipeDescriptor.FilesToOpen.Source + "|^|Encrypted size in header = " + this.encryptedSize.ToString() + ", buffer length = " + workBuffer.Length.ToString());
					
					// Only bytes after the header are decrypted; the original size in bytes 4–7 is
					// not used here.
					this.cryptoStream.Write(workBuffer, 12, workBuffer.Length - 12);
					this.cryptoStream.FlushFinalBlock();

					Enforce.Condition(this.memStream.Position == this.decryptedSize,
						"ALTERR_DATA_FILTER_751|^|" + this.PipeDescriptor.FilesToOpen.Source + "|^|Decrypted size in header = " + this.decryptedSize.ToString() + ", buffer position = " + this.memStream.Position.ToString());
				} else {
					if (this.buffersAreCompressed) {
						Buffer.BlockCopy(this.WorkingBuffer, 4, this.originalSizeBytes, 0, 4);
						// A compressed frame stores its payload length in bytes 0–3 and the
						// uncompressed size in 4–7, so a frame of 1000 bytes holds 992. That
						// uncompressed size becomes the original size in the encryption header.
						Int32 compressedSize = BitConverter.ToInt32(this.WorkingBuffer, 0) + 8;
						Enforce.Condition(this.WorkingBuffer.Length == compressedSize, "ALTERR_DATA_FILTER_752|^|" + this.PipeDescriptor.FilesToOpen.Source + "|^|Compressed size in header = " + compressedSize.ToString() + ", buffer length = " + this.WorkingBuffer.Length.ToString());
					} else {
						// For uncompressed input the original size is simply the buffer length.
						this.originalSizeBytes = BitConverter.GetBytes(this.WorkingBuffer.Length);
					}

					this.cryptoStream.Write(this.WorkingBuffer, 0, this.WorkingBuffer.Length);
					this.cryptoStream.FlushFinalBlock();

					// Position minus the 12-byte header is the ciphertext length. With the default
					// AES padding, a 1000-byte input gives 1008 bytes of ciphertext, Position
					// 1020, and a 1020-byte output.
					this.encryptedSizeBytes = BitConverter.GetBytes((UInt32)this.memStream.Position - 12);
					this.decryptedSizeBytes = BitConverter.GetBytes((UInt32)this.WorkingBuffer.Length);

					// The header is written only after encryption, because the ciphertext length
					// is not known until then.
					for (Int32 i = 0; i < 4; i++)
						this.encBuffer[i] = this.encryptedSizeBytes[i];
					for (Int32 i = 4; i < 8; i++)
						this.encBuffer[i] = this.originalSizeBytes[i - 4];
					for (Int32 i = 8; i < 12; i++)
						this.encBuffer[i] = this.decryptedSizeBytes[i - 8];
				}

				Byte[] buffer;
				// The output is copied out of the shared encBuffer so that the next buffer can
				// reuse it; the trailer, if any, goes at the end.
				if (this.sandboxVerification) {
					buffer = new Byte[this.memStream.Position + 1024];
					Buffer.BlockCopy(this.encBuffer, 0, buffer, 0, (Int32)this.memStream.Position);
					Buffer.BlockCopy(this.WorkingBuffer, this.WorkingBuffer.Length - 1024, buffer, buffer.Length - 1024, 1024);
				} else {
					buffer = new Byte[this.memStream.Position];
					Buffer.BlockCopy(this.encBuffer, 0, buffer, 0, (Int32)this.memStream.Position);
				}

				this.OutQueue.Enqueue(buffer);

				// The reported size is the processed frame length, without any trailer.
				return (Int32)this.memStream.Position;

			}

		}

		/// <summary>
		/// Compresses buffers on backup and decompresses them on restore-type runs, using RLE or
		/// LZ4 as the treatment chooses. Each compressed frame starts with its payload length at
		/// bytes 0–3 and the uncompressed size at bytes 4–7.
		/// </summary>
		internal class Compress : Filter {

			private DataTransferTreatment.TreatmentType treatment;
			private Byte[] unzipBuffer, zipBuffer;
			private MemoryStream memStream;
			private Boolean decompress;
			private Boolean sandboxVerification;
			/// <summary>
			/// Compressed form of a zero-filled THE_128K block, kept after the first such block so
			/// it need not be compressed again.
			/// </summary>
			private Byte[] zeroBlock;


			public Compress(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
				: base(processDescriptor, pipeDescriptor) {
			}

			public override void Initialize() {
				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialising filter");

				this.decompress = this.ProcessDescriptor.Options.Restore || this.ProcessDescriptor.Options.Verification || this.ProcessDescriptor.Options.Flr;
				this.treatment =
					this.decompress ? this.ProcessDescriptor.Treatments.RestoreTreatment :
					this.ProcessDescriptor.Options.Offsite ? this.ProcessDescriptor.Treatments.OffsiteTreatment :
					this.ProcessDescriptor.Treatments.PrimaryTreatment;
				this.sandboxVerification =
					this.decompress &&
					this.ProcessDescriptor.Options.SandboxVerification &&
					this.ProcessDescriptor.Options.ReverseDelta;

				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Decompress = " + this.decompress.ToString());
				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Treatment = " + this.treatment.ToString());
				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Sandbox Verification = " + this.sandboxVerification.ToString());

				// Decompression needs no fixed output buffer, so the zip buffer and its stream are
				// set up only when compressing.
				if (this.decompress) return;

				this.zipBuffer = new Byte[Constants.Memory.EIGHT_MB];
				// The stream over zipBuffer has a fixed size; compression output is written into
				// it and copied out for each buffer.
				this.memStream = new MemoryStream(this.zipBuffer, 0, Constants.Memory.EIGHT_MB, true, true);
				this.memStream.Seek(0, SeekOrigin.Begin);

				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialised");
			}

			internal override void Cleanup() {
				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Entered filter cleanup...");
				if (this.memStream != null) this.memStream.Close();
				this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Cleanup complete.");
			}

			/// <summary>
			/// Returns the decompressed length, or 0 when compressing, when the input ends or when
			/// a cached zero block is reused.
			/// </summary>
			protected override Int32 DoWork() {
				this.WorkingBuffer = this.InQueue.Dequeue();

				if (this.WorkingBuffer != null) {
					if (this.decompress && this.WorkingBuffer != null) {
						Byte[] workBuffer;
						if (this.sandboxVerification) {
							workBuffer = new Byte[this.WorkingBuffer.Length - 1024];
							Buffer.BlockCopy(this.WorkingBuffer, 0, workBuffer, 0, workBuffer.Length);
						} else {
							workBuffer = this.WorkingBuffer;
						}

						// The stored payload length plus the 8 header bytes must equal the frame
						// length once any sandbox trailer is removed.
						Int32 compressedLength = BitConverter.ToInt32(workBuffer, 0) + 8;
						Enforce.Condition(workBuffer.Length == compressedLength,
							"ALTERR_DATA_FILTER_753|^|" + this.PipeDescriptor.FilesToOpen.Source + "|^|Compressed size in header = " + compressedLength.ToString() + ", buffer length = " + workBuffer.Length.ToString());

						this.memStream = new MemoryStream(workBuffer);
						this.memStream.Seek(0, SeekOrigin.Begin);
						while (this.memStream.Position < workBuffer.Length) {
							// The uncompressed size at Position + 4 sets the size of a new output
							// array, so each output gets an array of its own.
							this.unzipBuffer = new Byte[BitConverter.ToInt32(workBuffer, (int)(this.memStream.Position + 4))];
							// The same treatment check as on compression picks the matching RLE or
							// LZ4 decoder.
							CompressStream.CompMode mode = DataTransferTreatment.IsRle(this.treatment) ? CompressStream.CompMode.Decompress : CompressStream.CompMode.LZ4Decompress;
							using (CompressStream zs = new CompressStream(this.memStream, mode, true)) {
								Int32 bytesDecompressed = zs.Read(this.unzipBuffer, 0, this.unzipBuffer.Length);
								// Must produce exactly the number of bytes in the header;
								// otherwise Enforce fails with both sizes.
								Enforce.Condition(this.unzipBuffer.Length == bytesDecompressed, "ALTERR_DATA_FILTER_754|^|" + this.PipeDescriptor.FilesToOpen.Source + "|^|Decompressed size in header = " + this.unzipBuffer.Length.ToString() + ", decompressed size = " + bytesDecompressed.ToString());
							}

							// The 1024-byte trailer is taken from the original input, since
							// workBuffer has had it removed.
							if (this.sandboxVerification) {
								Byte[] buffer = new Byte[this.unzipBuffer.Length + 1024];
								Buffer.BlockCopy(this.unzipBuffer, 0, buffer, 0, this.unzipBuffer.Length);
								Buffer.BlockCopy(this.WorkingBuffer, this.WorkingBuffer.Length - 1024, buffer, buffer.Length - 1024, 1024);
								this.OutQueue.Enqueue(buffer);
							} else {
								this.OutQueue.Enqueue(this.unzipBuffer);
							}

							// Returns after the first frame, so one output is enqueued for each
							// input.
							return this.unzipBuffer.Length;
						}
					} else {
						// compress
						Boolean addToZeroBlock = false;
						// When QcdaSupported is set, a 4-byte buffer holds only a length and is
						// replaced by a zero-filled buffer of that length before compression.
						if (this.ProcessDescriptor.Options.QcdaSupported && this.WorkingBuffer.Length == 4) {
							Int32 length = BitConverter.ToInt32(this.WorkingBuffer, 0);
							// A zero block of THE_128K is compressed only once; later ones reuse
							// the cached result.
							if (length == Constants.Memory.THE_128K) {
								Boolean zeroBlockIsAvailable = this.zeroBlock != null;
								if (!zeroBlockIsAvailable) {
									addToZeroBlock = true;
									this.WorkingBuffer = new Byte[length];
								} else {
									// Each reuse enqueues a fresh copy, so no two queued buffers
									// share the cached array.
									Byte[] zeroBlockCopy = new Byte[this.zeroBlock.Length];
									Buffer.BlockCopy(this.zeroBlock, 0, zeroBlockCopy, 0, this.zeroBlock.Length);
									this.OutQueue.Enqueue(zeroBlockCopy);
									return 0;
								}
							} else {
								// Zero blocks of any other length are logged and compressed on
								// every occurrence.
								this.FilterTrace(MethodBase.GetCurrentMethod().Name, "Dealing with inactive block of size: " + length.ToString());
								this.WorkingBuffer = new Byte[length];
							}
						}

						// IsRle picks RLE compression; otherwise LZ4 is used.
						CompressStream.CompMode mode = DataTransferTreatment.IsRle(this.treatment) ? CompressStream.CompMode.Compress : CompressStream.CompMode.LZ4Compress;
						using (CompressStream zs = new CompressStream(this.memStream, mode, true)) {
							zs.Write(this.WorkingBuffer, 0, this.WorkingBuffer.Length);
						}

						// After the compress stream is disposed, Position is the byte count of the
						// finished frame, which is copied out of the shared zipBuffer.
						Byte[] buffer2 = new Byte[this.memStream.Position];
						Buffer.BlockCopy(this.zipBuffer, 0, buffer2, 0, (Int32)this.memStream.Position);
						this.OutQueue.Enqueue(buffer2);

						// The cache is filled from the first compressed THE_128K zero block.
						if (addToZeroBlock) {
							this.zeroBlock = new Byte[buffer2.Length];
							Buffer.BlockCopy(buffer2, 0, this.zeroBlock, 0, buffer2.Length);
						}

						// Rewinds so the next buffer is written from the start of zipBuffer.
						this.memStream.Seek(0, SeekOrigin.Begin);
						return (Int32)this.memStream.Position;
					}
				} else {
					// A null input ends the filter's loop.
					this.BreakLoop = true;
				}
				return 0;
			}
		}

	}
}
