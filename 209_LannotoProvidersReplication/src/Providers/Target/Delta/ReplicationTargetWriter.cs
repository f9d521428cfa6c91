/*
 * Delta writer that opens each target file with its read-only attribute cleared, and sets the
 * attribute back if the open fails. Virtual disk files are wrapped in a write-only stream that
 * hands every write to a ReplicationDeltaProvider as a block at its absolute offset. Raw files are
 * opened as ordinary read/write streams.
 */
using System;
using System.IO;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Providers.Replication.Contracts;
using Lannoto.Providers.Replication.Data;
using Lannoto.Providers.Replication.Providers.Target.Base;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Base.Streams;

namespace Lannoto.Providers.Replication.Providers.Target.Delta
{
	internal class ReplicationTargetWriter : Base.ReplicationTargetWriter
	{        
		internal ReplicationTargetWriter(DateTime version, ReplicationRepositoryProvider repo, ILogProvider logger, ReplicationFileDescriptor[] fileDescriptors)
			: base(version, repo, logger, fileDescriptors, true)
		{
		}

		protected override Stream OpenVirtualFile(string path, bool vhdx, out bool writeZeros)
		{
			writeZeros = true;

			// The attribute is cleared before the open. On failure it is set again on a
			// best-effort basis: an error while restoring it is swallowed, so the original open
			// exception is what gets rethrown.
			NativeMethods.ClearReadonlyFileAttribute(path);
			try
			{
				return new DeltaBlockStream(path);
			}
			catch
			{
				try
				{
					NativeMethods.SetReadonlyFileAttribute(path);
				}
				catch
				{			
				}
				throw;
			}
		}

		protected override Stream OpenRawFile(string path, out bool writeZeros)
		{
			writeZeros = true;

			// Same clear-then-restore pattern as OpenVirtualFile, applied to a plain read/write
			// stream that shares only reads.
			NativeMethods.ClearReadonlyFileAttribute(path);
			try
			{
				return new CompatibleFileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, null);
			}
			catch
			{
				try
				{
					NativeMethods.SetReadonlyFileAttribute(path);
				}
				catch
				{
				}
				throw;
			}
		}

		/// <summary>
		/// Position is a plain property with no backing file length. Seek accepts only
		/// SeekOrigin.Begin, and each Write sends the block to the provider at Position, then
		/// advances Position by the block size.
		/// </summary>
		private class DeltaBlockStream : Stream
		{
			private readonly ReplicationDeltaProvider m;

			public DeltaBlockStream(string path)
			{
				m = new ReplicationDeltaProvider(path, false);
			}

			public override bool CanRead
			{
				get { return false; }
			}

			public override bool CanSeek
			{
				get { return true; }
			}

			public override bool CanWrite
			{
				get { return true; }
			}

			public override long Position { get; set; }

			public override void Flush()
			{
				// Flush finalizes the delta file through the provider, not just buffered data.
				m.FinalizeFile();
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				throw new NotSupportedException();
			}

			public override void SetLength(long value)
			{
				throw new NotSupportedException();
			}

			public override long Length
			{
				get { throw new NotSupportedException(); }
			}

			public override long Seek(long offset, SeekOrigin origin)
			{
				if (origin == SeekOrigin.Begin)
				{
					Position = offset;
				}
				else
				{
					throw new NotSupportedException();
				}
				return Position;
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				// Slices are copied into an exact-size array. For example, offset 512 with count
				// 4096 from an 8192-byte buffer gives a new 4096-byte block. A whole-buffer write
				// passes the caller's array unchanged.
				if (offset != 0 || count != buffer.Length)
				{
					var newBuffer = new byte[count];
					Buffer.BlockCopy(buffer, offset, newBuffer, 0, count);
					buffer = newBuffer;
				}

				m.AppendBlock(Position, buffer);
				Position += buffer.Length;
			}

			public override void Close()
			{
				// The provider is disposed after the base stream is closed.
				base.Close();
				m.Dispose();
			}
		}
	}
}
