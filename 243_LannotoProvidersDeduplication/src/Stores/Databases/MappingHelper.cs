/*
 * Checks source files on disk against a mapping database. Each given file is matched by name to
 * the database's source file records, and their sizes are totalled. Each file is then streamed
 * forward once while its mapped blocks are walked in the order the database returns them. Blank
 * blocks must read as all zero bytes, and every other block's MD5 must equal its stored plaintext
 * checksum. The first length mismatch, early end of file, non-zero byte or wrong hash throws.
 * Progress, rate and an estimated time remaining are traced every five minutes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Lannoto.Base.Collections;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.String;
using Lannoto.Common.DataTransfer.Core;
using ReadBufferedStream = Lannoto.Common.Utils.IO.ReadBufferedStream;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.IO;
using Lannoto.Contracts;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Interfaces;
using Lannoto.Store.Ground.Providers;
using JetBrains.Annotations;

namespace Lannoto.Providers.Deduplication.Stores.Databases
{
	public static class MappingHelper
	{
		/// <summary>
		/// ToString prints the time in round-trip form with the K offset marker, then the path.
		/// </summary>
		public class MappingVersionAndPath
		{
			public DateTime VersionUtc;

			public string CompressedPath;

			public override string ToString() => VersionUtc.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK") + " " + CompressedPath;
		}

		/// <summary>
		/// Ties the file name recorded in the mapping database (OriginalFilename) to the path the
		/// data is read from now (SourcePath).
		/// </summary>
		public class MappingSourceFile
		{
			public string OriginalFilename;

			public string SourcePath;

			public override string ToString() => OriginalFilename + " (at " + SourcePath + ")";
		}

		/// <summary>
		/// Serves as the trace source for every message from this static class.
		/// </summary>
		public static Type _type = typeof(MappingHelper);

		public static void VerifySourceFiles([NotNull] string mappingDbPath, [NotNull] IEnumerable<MappingSourceFile> mappingSourceFiles, CancellationToken cancellationToken)
		{
			if (mappingDbPath == null)
			{
				throw new ArgumentNullException("mappingDbPath");
			}
			if (mappingSourceFiles == null)
			{
				throw new ArgumentNullException("mappingSourceFiles");
			}
			// Interval between progress reports; the deadline is renewed after each report.
			TimeSpan timeSpan = TimeSpan.FromMinutes(5.0);
			// num counts verified blocks, num2 the file being verified, num3 the total bytes to
			// verify, and num4 the bytes verified so far.
			ulong num = 0uL;
			ulong num2 = 0uL;
			long num3 = 0L;
			long num4 = 0L;
			int num5 = mappingSourceFiles.Count();
			Stopwatch stopwatch = Stopwatch.StartNew();
			Deadline deadline = new Deadline(timeSpan);
			Tracer.Info("Opening mapping: " + mappingDbPath, _type, "VerifySourceFiles");
			using (IMappingDatabaseConnection mappingDatabaseConnection = MappingDatabaseHelper.OpenMappingDatabase(mappingDbPath))
			{
				// Loads all source file records once, so each match below is an in-memory search.
				SourceFile[] array = mappingDatabaseConnection.GetSourceFiles().ToArray();
				List<Tuple<MappingSourceFile, SourceFile>> list = new List<Tuple<MappingSourceFile, SourceFile>>();
				foreach (MappingSourceFile mappingSourceFile in mappingSourceFiles)
				{
					Tracer.Info($"Matching source file: {mappingSourceFile}", _type, "VerifySourceFiles");
					// Single throws if no record, or more than one, has this name (ignoring case),
					// so an unknown or ambiguous file stops the run before any data is read.
					SourceFile sourceFile = array.Single((SourceFile sf) => string.Equals(sf.Filename, mappingSourceFile.OriginalFilename, StringComparison.OrdinalIgnoreCase));
					Tracer.Info($"Matched source file ID {sourceFile.Id}, size {sourceFile.Size} ({StringUtilities.FormatBytesAsHumanReadable(sourceFile.Size)})", _type, "VerifySourceFiles");
					list.Add(Tuple.Create(mappingSourceFile, sourceFile));
					num3 += sourceFile.Size;
				}
				Tracer.Info($"Total size to verify: {num3} ({StringUtilities.FormatBytesAsHumanReadable(num3)})", _type, "VerifySourceFiles");
				// A 1 MiB working buffer shared by all files; it only grows, when a non-blank
				// block is longer than it.
				byte[] array2 = new byte[1048576];
				MD5 mD = MD5.Create();
				foreach (Tuple<MappingSourceFile, SourceFile> item in list)
				{
					MappingSourceFile item2 = item.Item1;
					SourceFile item3 = item.Item2;
					num2++;
					Tracer.Info($"Verifying {num2} of {num5}: {item2.SourcePath}", _type, "VerifySourceFiles");
					Tracer.Info($"Size {item3.Size} ({StringUtilities.FormatBytesAsHumanReadable(item3.Size)})", _type, "VerifySourceFiles");
					Stopwatch stopwatch2 = Stopwatch.StartNew();
					using (ReadBufferedStream readBufferedStream = new ReadBufferedStream(new CompatibleFileStream(item2.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, FileOp.FileAttrib.SequentialScan), 2097152))
					{
						// A size differing from the recorded one fails the file before any block
						// is checked.
						if (readBufferedStream.Length != item3.Size)
						{
							Tracer.Info($"File length mismatch, actual length is {readBufferedStream.Length}", _type, "VerifySourceFiles");
							throw new ApplicationException("Length mismatch for " + item2);
						}
						// The stream is read strictly forward and never seeked, so the blocks must
						// arrive in offset order and cover the file contiguously; each block
						// consumes exactly PlaintextLength bytes.
						foreach (BlockInfo item4 in mappingDatabaseConnection.ReadAllWithLength(item3.Id, item3.Size))
						{
							cancellationToken.ThrowIfCancellationRequested();
							if (item4.IsBlank)
							{
								// num6 counts bytes already checked in this blank block and num7
								// the bytes left; for example, a 3 MiB blank block with the 1 MiB
								// buffer is read as three 1 MiB chunks.
								int num6 = 0;
								int num7 = item4.PlaintextLength;
								while (num7 > 0)
								{
									cancellationToken.ThrowIfCancellationRequested();
									int num8 = Math.Min(num7, array2.Length);
									if (Lannoto.Base.Streams.StreamExtension.ReadFull(readBufferedStream, array2, 0, num8) != num8)
									{
										Tracer.Info($"Reached the end of stream: pos={readBufferedStream.Position} length={readBufferedStream.Length}", item4, _type, "VerifySourceFiles");
										Tracer.Info("SourceFile :", item3, _type, "VerifySourceFiles");
										throw new EndOfStreamException("Reached the end of stream");
									}
									for (int i = 0; i < num8; i++)
									{
										if (array2[i] != 0)
										{
											// The reported position is the block's start plus the
											// bytes checked in earlier chunks plus the index in
											// this chunk.
											Tracer.Info($"Blank block is not blank at file offset {item4.OffsetInSource + num6 + i}, value = {array2[i]:X2}", item4, _type, "VerifySourceFiles");
											Tracer.Info("SourceFile", item3, _type, "VerifySourceFiles");
											throw new ApplicationException("Invalid file data");
										}
									}
									num6 += num8;
									num7 -= num8;
								}
							}
							else
							{
								// Grows the buffer so the whole block fits in one read and can be
								// hashed in one call.
								if (array2.Length < item4.PlaintextLength)
								{
									Array.Resize(ref array2, item4.PlaintextLength);
								}
								if (Lannoto.Base.Streams.StreamExtension.ReadFull(readBufferedStream, array2, 0, item4.PlaintextLength) != item4.PlaintextLength)
								{
									Tracer.Info($"Reached the end of stream: pos={readBufferedStream.Position} length={readBufferedStream.Length}", item4, _type, "VerifySourceFiles");
									Tracer.Info("Source File", item3, _type, "VerifySourceFiles");
									throw new EndOfStreamException("Reached the end of stream");
								}
								// Only the first PlaintextLength bytes are hashed, because the
								// buffer may be larger than the block.
								byte[] array3 = mD.ComputeHash(array2, 0, item4.PlaintextLength);
								if (!ByteArrayEqualityComparer.Instance.Equals(array3, item4.SharedBlock.PlaintextChecksum))
								{
									Tracer.Error("Checksum mismatch, actual hash is " + BitConverter.ToString(array3), item4, _type, "VerifySourceFiles");
									Tracer.Info("SourceFile", item3, _type, "VerifySourceFiles");
									throw new ApplicationException("Checksum mismatch");
								}
							}
							num++;
							num4 += item4.PlaintextLength;
							// Between reports the loop goes straight to the next block; once the
							// deadline expires it reports totals, rate and estimate, then starts a
							// new deadline.
							if (!deadline.Expired)
							{
								continue;
							}
							TimeSpan timeSpan2 = stopwatch.Elapsed;
							Tracer.Info($"Progress: Verified {num} blocks, size {num4}B ({StringUtilities.FormatBytesAsHumanReadable(num4)}) in {StringUtilities.FormatTimeSpanAsHumanReadable(timeSpan2)}", _type, "VerifySourceFiles");
							// The empty catch keeps this report's arithmetic from stopping
							// verification, for example when TimeSpan.FromSeconds rejects an
							// infinite or NaN value while nothing has been verified yet.
							try
							{
								long num9 = (long)((double)num4 / timeSpan2.TotalSeconds);
								Tracer.Info("Average rate " + StringUtilities.FormatBytesAsHumanReadable(num9) + "/s", _type, "VerifySourceFiles");
								// Remaining time is elapsed divided by bytes done, times total,
								// minus elapsed: for example, 100 s for 1 GiB of 4 GiB gives 100 /
								// 1 × 4 − 100 = 300 s.
								TimeSpan timeSpan3 = TimeSpan.FromSeconds(timeSpan2.TotalSeconds / (double)num4 * (double)num3 - timeSpan2.TotalSeconds);
								Tracer.Info("Estimated time remaining " + StringUtilities.FormatTimeSpanAsHumanReadable(timeSpan3), _type, "VerifySourceFiles");
							}
							catch
							{
							}
							deadline = new Deadline(timeSpan);
						}
						stopwatch2.Stop();
						try
						{
							// The per-file rate uses the recorded size; the catch absorbs odd
							// values from a near-zero elapsed time.
							long num10 = (long)((double)item3.Size / stopwatch2.Elapsed.TotalSeconds);
							Tracer.Info("File verified in " + StringUtilities.FormatTimeSpanAsHumanReadable(stopwatch2.Elapsed) + " (" + StringUtilities.FormatBytesAsHumanReadable(num10) + "/s)", _type, "VerifySourceFiles");
						}
						catch
						{
						}
					}
				}
			}
			stopwatch.Stop();
			try
			{
				// The overall rate divides the total size by wall time, which includes the
				// matching phase.
				long num11 = (long)((double)num3 / stopwatch.Elapsed.TotalSeconds);
				Tracer.Info($"Verified total size {num3} ({StringUtilities.FormatBytesAsHumanReadable(num3)}) in {StringUtilities.FormatTimeSpanAsHumanReadable(stopwatch.Elapsed)}", _type, "VerifySourceFiles");
				Tracer.Info("Average rate " + StringUtilities.FormatBytesAsHumanReadable(num11) + "/s", _type, "VerifySourceFiles");
				Tracer.Info($"Total blocks: {num}", _type, "VerifySourceFiles");
			}
			catch
			{
			}
		}
	}
}
