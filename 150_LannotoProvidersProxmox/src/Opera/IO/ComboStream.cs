/*
 * Presents one read-only stream over a disk whose extents are tagged Dirty, Clean or Zero, serving
 * each range from the NBD stream, the previous drive stream or a stream of zeros. ReadCore finds
 * the extent at the current position, caps the read at its end and passes it to that state's
 * StreamContext, which seeks its source to the same absolute offset. Each context counts bytes and
 * read time, and TraceStats turns these into a table periodically and once more on the first
 * Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Providers.CoreStuff;
using Lannoto.Providers.Proxmox.Opera.Data;

namespace Lannoto.Providers.Proxmox.Opera.IO
{
	public sealed class ComboStream : ReadOnlyStream
	{
		public readonly ITraceSource Tracer;
		private readonly CancellationToken _cancellation;
		private readonly Stopwatch _stopwatch = new Stopwatch();
		private readonly Extent<ComboStates>[] _comboExtents;
		private readonly StreamContext[] _streamContexts;

		private Extent<ComboStates> _currentExtent;
		private StreamContext _currentStreamContext;
		private readonly long _totalExtentLength;
		private long _consumedThusFar;

		private DateTime _nextTrace = DateTime.MinValue;
		private readonly TimeSpan _traceInterval = TimeSpan.FromMinutes(1);
		public Action<ComboStream> OnDispose;

		public ComboStream(Extent<ComboStates>[] comboExtents, Stream nbdStream, Stream prevDriveStream, CancellationToken cancellation, ITraceSource tracer)
			: base(comboExtents.Last().NextOffset)
		{
			Tracer = tracer;

			_comboExtents = comboExtents;
			_cancellation = cancellation;

			// Sizes the array as the largest enum value plus one so a state's numeric value
			// indexes it directly; slots for states without a context stay null.
			var comboStatesCount = ((ComboStates[])Enum.GetValues(typeof(ComboStates))).Select(s => checked((int)(long)s)).Max() + 1;
			_streamContexts = new StreamContext[comboStatesCount];

			_streamContexts[(long) ComboStates.Dirty] = new StreamContext(nbdStream ?? throw new ArgumentNullException(nameof(nbdStream)), ComboStates.Dirty, comboExtents, tracer);
			_streamContexts[(long) ComboStates.Clean] = new StreamContext(prevDriveStream, ComboStates.Clean, comboExtents, tracer);
			_streamContexts[(long) ComboStates.Zero] = new StreamContext(new ZeroStream(_length), ComboStates.Zero, comboExtents, tracer);

			_totalExtentLength = comboExtents.Sum(s => s.Length);

			_stopwatch.Start();
		}


		public long Consumed => _consumedThusFar;


		protected override int ReadCore(byte[] buffer, int offset, int count)
		{
			_cancellation.ThrowIfCancellationRequested();
			using var scopedTrace = new ScopedTraceSource(Tracer);


			// The extent is looked up again only when the position has left the cached one, so
			// sequential reads within an extent skip the search.
			if (_currentExtent == null || !_currentExtent.Contains(_position))
			{
				_currentExtent = _comboExtents.FindContainingExtent(_position);
				_currentStreamContext = _streamContexts[(long) _currentExtent.Category];
			}

			// Caps the read at the extent's end so one call never spans two sources; e.g. position
			// 4000, extent ending at 4096 and count 1000 read 96 bytes.
			var remainingInExtent = (int)Math.Min(_currentExtent.NextOffset - _position, count);
			int consumed = _currentStreamContext.ReadAt(_position, buffer, offset, remainingInExtent);

			// A source returning no bytes inside a mapped extent is an error here, not end of
			// stream.
			if (consumed <= 0)
			{
				throw new InvalidOperationException("ReadAt returned " + consumed);
			}

			_position += consumed;

			// _nextTrace starts at MinValue, so the first read traces at once and later ones at
			// most once per interval.
			if (DateTime.UtcNow >= _nextTrace)
			{
				TraceStats(false);
				_nextTrace = DateTime.UtcNow + _traceInterval;
			}

			return consumed;
		}


		public void TraceStats(bool final)
		{
			var sb = new StringBuilder();
			TimeSpan elapsed = _stopwatch.Elapsed;
			sb.AppendLine();
			sb.Append("  ").AppendLine("             Time   T %    Consumed        Size   C %          Rate    Quantity");

			var combinedConsumed = 0L;

			foreach (StreamContext context in _streamContexts)
			{
				if (context == null)
				{
					continue;
				}
				
				TransferStat stat = context.Stat;
				if (stat.Consumed <= 0)
				{
					continue;
				}

				sb.Append("  ").AppendLine(stat.Format(elapsed));
				combinedConsumed += stat.Consumed;
			}

			// Consumed changes only here, so it lags behind reads until the next TraceStats call.
			_consumedThusFar = combinedConsumed;
			var totalStat = new TransferStat("Total", elapsed, combinedConsumed, _totalExtentLength, null);
			sb.Append("  ").AppendLine(totalStat.Format(elapsed));
			Tracer.Trace(final ? "Disk final statistics" : "Disk progress statistics", sb, this);
		}


		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The stopwatch runs only until the first Dispose, so wasRunning lets the final
				// statistics and OnDispose fire once.
				var wasRunning = _stopwatch.IsRunning;
				_stopwatch.Stop();

				using var scopedTrace = new ScopedTraceSource(Tracer);

				_streamContexts.Where(sc => sc != null).Select(sc => new Action(sc.Dispose)).PerformMandatoryActions(true);

				if (wasRunning)
				{
					TraceStats(true);
					OnDispose?.Invoke(this);
				}
			}

			base.Dispose(disposing);
		}


		private sealed class StreamContext : IDisposable
		{
			public readonly Stream Stream;
			public readonly ComboStates State;
			public readonly ITraceSource Tracer;
			public readonly Stopwatch Watch = new Stopwatch();

			public long TotalConsumed;
			public readonly long TotalLength;
			public long ReadCount;

			public StreamContext(Stream stream, ComboStates state, Extent<ComboStates>[] comboExtents, ITraceSource tracer)
			{
				Stream = stream;
				State = state;
				Tracer = tracer;

				// The summed length of extents in this state, shown as the size column of this
				// source's stats row.
				TotalLength = comboExtents.Where(extent => extent.Category == state).Sum(extent => extent.Length);
			}

			public int ReadAt(long pos, byte[] buffer, int offset, int count)
			{
				Watch.Start();

				// Sources are addressed at the same absolute offsets as the combined stream.
				Stream.Position = pos;
				int consumed = Stream.Read(buffer, offset, count);

				Watch.Stop();

				TotalConsumed += consumed;
				ReadCount++;
				return consumed;
			}

			public TransferStat Stat => new TransferStat(State.ToString(), Watch.Elapsed, TotalConsumed, TotalLength, ReadCount);

			public void Dispose()
			{
				Stream?.Dispose();
			}
		}
	}
}
