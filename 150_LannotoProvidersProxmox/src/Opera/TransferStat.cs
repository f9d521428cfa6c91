using System;
using System.Globalization;

namespace Lannoto.Providers.Proxmox.Opera
{
	/// <summary>
	/// Reading statistics of one source of a disk stream, formatted as one row under the header
	/// "Time T % Consumed Size C % Rate Quantity".
	/// </summary>
	public sealed class TransferStat
	{
		public readonly string Name;
		public readonly TimeSpan Elapsed;
		public readonly long Consumed;
		public readonly long Size;
		public readonly long? Quantity;

		public TransferStat(string name, TimeSpan elapsed, long consumed, long size, long? quantity)
		{
			Name = name;
			Elapsed = elapsed;
			Consumed = consumed;
			Size = size;
			Quantity = quantity;
		}

		/// <summary>
		/// Bytes per second over this source's own elapsed time.
		/// </summary>
		public double Rate => Elapsed.TotalSeconds > 0 ? Consumed / Elapsed.TotalSeconds : 0;

		/// <summary>
		/// T % is this source's share of totalElapsed, C % the share of its size consumed.
		/// </summary>
		public string Format(TimeSpan totalElapsed)
		{
			double timePercent = totalElapsed.Ticks > 0 ? 100.0 * Elapsed.Ticks / totalElapsed.Ticks : 0;
			double consumedPercent = Size > 0 ? 100.0 * Consumed / Size : 0;

			return string.Format(CultureInfo.InvariantCulture, "{0,-8}{1,9} {2,5:0.0} {3,11} {4,11} {5,5:0.0} {6,11:0}/s {7,11}",
				Name,
				Elapsed.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture),
				timePercent,
				Consumed,
				Size,
				consumedPercent,
				Rate,
				Quantity?.ToString(CultureInfo.InvariantCulture) ?? "");
		}
	}
}
