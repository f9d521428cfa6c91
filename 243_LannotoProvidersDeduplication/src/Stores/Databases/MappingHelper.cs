/*
 * Checks source files on disk against the block layout recorded in a mapping database.
 * VerifySourceFiles first matches each given file to a recorded source file by name and totals
 * their sizes. It then reads each file once from the start and checks its length against the
 * recorded size. Each recorded block is checked in turn: blank blocks must read as zero bytes, and
 * other blocks must have an MD5 hash equal to the stored checksum. The first mismatch, short read
 * or cancellation ends the run with an exception, and progress, rates and time estimates are
 * traced along the way.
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
		public class MappingVersionAndPath
		{
			public DateTime VersionUtc;

			public string CompressedPath;

			/// <summary>
			/// The K specifier's output depends on the DateTime's Kind: Z for Utc, an offset for
			/// Local, nothing for Unspecified.
			/// </summary>
			public override string ToString() => VersionUtc.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK") + " " + CompressedPath;
		}

		public class MappingSourceFile
		{
			public string OriginalFilename;

			public string SourcePath;

			public override string ToString() => OriginalFilename + " (at " + SourcePath + ")";
		}

		/// <summary>
		/// Passed as the source type in every trace call of this class.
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
			TimeSpan progressInterval = TimeSpan.FromMinutes(5.0);
			ulong blocksVerified = 0uL;
			ulong fileNumber = 0uL;
			long totalSize = 0L;
			long verifiedSize = 0L;
			// Count() enumerates the input once here, and the foreach below enumerates it again,
			// so the sequence must yield the same files both times.
			int fileCount = mappingSourceFiles.Count();
			Stopwatch stopwatch = Stopwatch.StartNew();
			Deadline deadline = new Deadline(progressInterval);
			Tracer.Info("Opening mapping: " + mappingDbPath, _type, "VerifySourceFiles");
			using (IMappingDatabaseConnection mappingDatabaseConnection = MappingDatabaseHelper.OpenMappingDatabase(mappingDbPath))
			{
				SourceFile[] sourceFiles = mappingDatabaseConnection.GetSourceFiles().ToArray();
				List<Tuple<MappingSourceFile, SourceFile>> matchedFiles = new List<Tuple<MappingSourceFile, SourceFile>>();
				foreach (MappingSourceFile mappingSourceFile in mappingSourceFiles)
				{
					Tracer.Info($"Matching source file: {mappingSourceFile}", _type, "VerifySourceFiles");
					// Single throws when no recorded file has this name, or more than one does,
					// under a case-insensitive comparison. Every given file must therefore match
					// exactly one entry before any file data is read.
					SourceFile sourceFile = sourceFiles.Single((SourceFile sf) => string.Equals(sf.Filename, mappingSourceFile.OriginalFilename, StringComparison.OrdinalIgnoreCase));
					Tracer.Info($"Matched source file ID {sourceFile.Id}, size {sourceFile.Size} ({StringUtilities.FormatBytesAsHumanReadable(sourceFile.Size)})", _type, "VerifySourceFiles");
					matchedFiles.Add(Tuple.Create(mappingSourceFile, sourceFile));
					totalSize += sourceFile.Size;
				}
				Tracer.Info($"Total size to verify: {totalSize} ({StringUtilities.FormatBytesAsHumanReadable(totalSize)})", _type, "VerifySourceFiles");
				// A 1 MiB working buffer shared by all files. It grows for larger non-blank
				// blocks, while blank blocks are read in pieces of its current size.
				byte[] buffer = new byte[1048576];
				MD5 md5 = MD5.Create();
				foreach (Tuple<MappingSourceFile, SourceFile> match in matchedFiles)
				{
					MappingSourceFile mappingSourceFile = match.Item1;
					SourceFile sourceFile = match.Item2;
					fileNumber++;
					Tracer.Info($"Verifying {fileNumber} of {fileCount}: {mappingSourceFile.SourcePath}", _type, "VerifySourceFiles");
					Tracer.Info($"Size {sourceFile.Size} ({StringUtilities.FormatBytesAsHumanReadable(sourceFile.Size)})", _type, "VerifySourceFiles");
					Stopwatch fileStopwatch = Stopwatch.StartNew();
					using (ReadBufferedStream readBufferedStream = new ReadBufferedStream(new CompatibleFileStream(mappingSourceFile.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, FileOp.FileAttrib.SequentialScan), 2097152))
					{
						// A length mismatch fails the run before any block of the file is read.
						if (readBufferedStream.Length != sourceFile.Size)
						{
							Tracer.Info($"File length mismatch, actual length is {readBufferedStream.Length}", _type, "VerifySourceFiles");
							throw new ApplicationException("Length mismatch for " + mappingSourceFile);
						}
						// The stream is never repositioned, so each block is checked against the
						// bytes right after the previous block. This lines up only when the blocks
						// come back in file order from offset 0 without gaps.
						foreach (BlockInfo block in mappingDatabaseConnection.ReadAllWithLength(sourceFile.Id, sourceFile.Size))
						{
							cancellationToken.ThrowIfCancellationRequested();
							if (block.IsBlank)
							{
								int checkedLength = 0;
								int remainingLength = block.PlaintextLength;
								// A 2,621,440-byte blank block with the 1 MiB buffer is read as
								// 1,048,576, then 1,048,576, then 524,288 bytes. checkedLength
								// serves only to report the exact file offset of the first
								// non-zero byte.
								while (remainingLength > 0)
								{
									cancellationToken.ThrowIfCancellationRequested();
									int pieceLength = Math.Min(remainingLength, buffer.Length);
									if (Lannoto.Base.Streams.StreamExtension.ReadFull(readBufferedStream, buffer, 0, pieceLength) != pieceLength)
									{
										Tracer.Info($"Reached the end of stream: pos={readBufferedStream.Position} length={readBufferedStream.Length}", block, _type, "VerifySourceFiles");
										Tracer.Info("SourceFile :", sourceFile, _type, "VerifySourceFiles");
										throw new EndOfStreamException("Reached the end of stream");
									}
									for (int i = 0; i < pieceLength; i++)
									{
										if (buffer[i] != 0)
										{
											Tracer.Info($"Blank block is not blank at file offset {block.OffsetInSource + checkedLength + i}, value = {buffer[i]:X2}", block, _type, "VerifySourceFiles");
											Tracer.Info("SourceFile", sourceFile, _type, "VerifySourceFiles");
											throw new ApplicationException("Invalid file data");
										}
									}
									checkedLength += pieceLength;
									remainingLength -= pieceLength;
								}
							}
							else
							{
								// A non-blank block is hashed in one piece, so the buffer is
								// enlarged to the block's length and keeps that size for all later
								// blocks and files.
								if (buffer.Length < block.PlaintextLength)
								{
									Array.Resize(ref buffer, block.PlaintextLength);
								}
								if (Lannoto.Base.Streams.StreamExtension.ReadFull(readBufferedStream, buffer, 0, block.PlaintextLength) != block.PlaintextLength)
								{
									Tracer.Info($"Reached the end of stream: pos={readBufferedStream.Position} length={readBufferedStream.Length}", block, _type, "VerifySourceFiles");
									Tracer.Info("Source File", sourceFile, _type, "VerifySourceFiles");
									throw new EndOfStreamException("Reached the end of stream");
								}
								byte[] hash = md5.ComputeHash(buffer, 0, block.PlaintextLength);
								// Compares the contents of the two hashes byte by byte, not the
								// array references.
								if (!ByteArrayEqualityComparer.Instance.Equals(hash, block.SharedBlock.PlaintextChecksum))
								{
									Tracer.Error("Checksum mismatch, actual hash is " + BitConverter.ToString(hash), block, _type, "VerifySourceFiles");
									Tracer.Info("SourceFile", sourceFile, _type, "VerifySourceFiles");
									throw new ApplicationException("Checksum mismatch");
								}
							}
							// Blank blocks also count toward the verified size, so progress and
							// estimates cover every byte read.
							blocksVerified++;
							verifiedSize += block.PlaintextLength;
							// Progress is traced only once the deadline has passed. A fresh
							// deadline is then started, which gives about one report per five
							// minutes.
							if (!deadline.Expired)
							{
								continue;
							}
							TimeSpan elapsed = stopwatch.Elapsed;
							Tracer.Info($"Progress: Verified {blocksVerified} blocks, size {verifiedSize}B ({StringUtilities.FormatBytesAsHumanReadable(verifiedSize)}) in {StringUtilities.FormatTimeSpanAsHumanReadable(elapsed)}", _type, "VerifySourceFiles");
							// The empty catch keeps trace arithmetic from aborting the run. For
							// example, TimeSpan.FromSeconds throws on the infinite or NaN value
							// that results when the verified size is zero.
							try
							{
								long averageRate = (long)((double)verifiedSize / elapsed.TotalSeconds);
								Tracer.Info("Average rate " + StringUtilities.FormatBytesAsHumanReadable(averageRate) + "/s", _type, "VerifySourceFiles");
								// Scales the elapsed time by total size over verified size, then
								// subtracts the time already spent: 100 s for 2 GB of 10 GB gives
								// 500 − 100 = 400 s.
								TimeSpan timeRemaining = TimeSpan.FromSeconds(elapsed.TotalSeconds / (double)verifiedSize * (double)totalSize - elapsed.TotalSeconds);
								Tracer.Info("Estimated time remaining " + StringUtilities.FormatTimeSpanAsHumanReadable(timeRemaining), _type, "VerifySourceFiles");
							}
							catch
							{
							}
							deadline = new Deadline(progressInterval);
						}
						fileStopwatch.Stop();
						try
						{
							// The recorded size serves as the amount verified for this file's
							// rate.
							long fileRate = (long)((double)sourceFile.Size / fileStopwatch.Elapsed.TotalSeconds);
							Tracer.Info("File verified in " + StringUtilities.FormatTimeSpanAsHumanReadable(fileStopwatch.Elapsed) + " (" + StringUtilities.FormatBytesAsHumanReadable(fileRate) + "/s)", _type, "VerifySourceFiles");
						}
						catch
						{
						}
					}
				}
			}
			// Totals are traced only after every file has passed. An earlier exception leaves
			// through the using blocks, which disposes the open file and the mapping database
			// connection.
			stopwatch.Stop();
			try
			{
				long totalRate = (long)((double)totalSize / stopwatch.Elapsed.TotalSeconds);
				Tracer.Info($"Verified total size {totalSize} ({StringUtilities.FormatBytesAsHumanReadable(totalSize)}) in {StringUtilities.FormatTimeSpanAsHumanReadable(stopwatch.Elapsed)}", _type, "VerifySourceFiles");
				Tracer.Info("Average rate " + StringUtilities.FormatBytesAsHumanReadable(totalRate) + "/s", _type, "VerifySourceFiles");
				Tracer.Info($"Total blocks: {blocksVerified}", _type, "VerifySourceFiles");
			}
			catch
			{
			}
		}
	}
}
