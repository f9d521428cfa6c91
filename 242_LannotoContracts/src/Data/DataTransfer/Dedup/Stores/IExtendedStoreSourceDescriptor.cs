/*
 * Extends the store library's ISourceDescriptor and makes it renderable as properties, adding the
 * same timestamp, change-range, flag and free-space members that the local ISourceDescriptor
 * declares.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores
{
	public interface IExtendedStoreSourceDescriptor : Lannoto.Store.Contracts.ISourceDescriptor, IRenderableAsProperties
	{
		DateTime? PreviousTimestamp { get; }
		SortedList<long, long> ChangeRanges { get; }
		/// <summary>
		/// This is the only settable member here.
		/// </summary>
		long? FreeSpaceExtraValue { get; set; }
		bool ActiveAreasAvailable { get; }
		bool IsFileOnClusterSharedVolume { get; }
		bool CbtAvailable { get; }
		bool FirstBackup { get;  }
	}
}
