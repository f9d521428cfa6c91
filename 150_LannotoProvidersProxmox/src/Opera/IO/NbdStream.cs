using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Providers.CoreStuff;
using Lannoto.Providers.Proxmox.Opera.Data;
using Lannoto.Providers.Ssh;

namespace Lannoto.Providers.Proxmox.Opera.IO
{
	/// <summary>
	/// Reads the Dirty extents of a volume from the NBD device connected on the host. Each run of
	/// reads is served by one dd over SSH that covers the position up to the end of its extent; a
	/// read elsewhere starts a new dd at the new position.
	/// </summary>
	public sealed class NbdStream : ReadOnlyStream
	{
		private const int DdBlockSize = 64 * 1024;

		private readonly string _hostDevice;
		private readonly Extent<ComboStates>[] _extents;
		private readonly SshSession _ssh;
		private readonly CancellationToken _cancellation;
		private readonly ITraceSource _tracer;

		private InteractiveCommand _readCmd;
		private ControlledStream _readStream;
		private long _readCmdPosition;
		private long _readCmdEnd;

		public NbdStream(string hostDevice, Extent<ComboStates>[] extents, SshSession ssh, CancellationToken cancellation, ITraceSource tracer)
			: base(extents.Last().NextOffset)
		{
			_hostDevice = hostDevice ?? throw new ArgumentNullException(nameof(hostDevice));
			_extents = extents;
			_ssh = ssh ?? throw new ArgumentNullException(nameof(ssh));
			_cancellation = cancellation;
			_tracer = tracer;
		}

		protected override int ReadCore(byte[] buffer, int offset, int count)
		{
			_cancellation.ThrowIfCancellationRequested();

			if (_readCmd == null || _readCmdPosition != _position || _readCmdPosition >= _readCmdEnd)
			{
				StartRead(_position);
			}

			int toRead = (int)Math.Min(count, _readCmdEnd - _readCmdPosition);
			int consumed = _readStream.ReadAsync(buffer, offset, toRead, _cancellation).GetAwaiter().GetResult();

			if (consumed <= 0)
			{
				throw new EndOfStreamException(FormattableString.Invariant($"{_hostDevice} ended at {_readCmdPosition} before {_readCmdEnd}"));
			}

			_readCmdPosition += consumed;
			_position += consumed;
			return consumed;
		}

		/// <summary>
		/// Reads from position to the end of the extent holding it.
		/// </summary>
		private void StartRead(long position)
		{
			StopRead(true);

			Extent<ComboStates> extent = _extents.FindContainingExtent(position);
			long end = extent.NextOffset;

			_tracer?.Verbose(FormattableString.Invariant($"Reading {_hostDevice} {position}..{end}"), this);

			_readCmd = _ssh.StartInteractiveCommand(
				SshSession.QuoteCommand("dd if={0} bs={1} iflag=skip_bytes,count_bytes skip={2} count={3} status=none",
					_hostDevice,
					DdBlockSize.ToString(CultureInfo.InvariantCulture),
					position.ToString(CultureInfo.InvariantCulture),
					(end - position).ToString(CultureInfo.InvariantCulture)),
				SshCommandProfile.ReasonableInteractive with { Cancellation = _cancellation });
			_readStream = _readCmd.OutputStream;
			_readCmdPosition = position;
			_readCmdEnd = end;
		}

		/// <summary>
		/// A dd read to its end finished as asked; one left midway is cancelled.
		/// </summary>
		private void StopRead(bool successful)
		{
			InteractiveCommand cmd = _readCmd;
			_readCmd = null;
			_readStream = null;

			if (cmd != null)
			{
				if (successful && _readCmdPosition >= _readCmdEnd)
				{
					cmd.SetSuccessful();
				}
				else
				{
					cmd.Cancel(false);
				}

				cmd.Release();
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				StopRead(true);
			}

			base.Dispose(disposing);
		}
	}
}
