/*
 * Describes a loggable source by its path, size and original path, plus a previous timestamp,
 * sorted change ranges, capability flags and an adjustable free-space value.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores
{
	public interface ISourceDescriptor : ILoggable
	{
		string SourcePath { get; }
		long SourceSize { get; }
		string OriginalPath { get; }
		DateTime? PreviousTimestamp { get; }
		/// <summary>
		/// SortedList keeps its entries ordered by key and rejects duplicate keys.
		/// </summary>
		SortedList<long, long> ChangeRanges { get; }
		long? FreeSpaceExtraValue { get; set; }
		bool IsFileOnClusterSharedVolume { get; }
		bool CbtAvailable { get; }
		bool ActiveAreasAvailable { get; }
		bool FirstBackup { get; }
	}
}
