/*
 * PPF sizing and behavior options: maximum size and per-realm PPF limits, space thresholds,
 * optimization settings, write-through mode, frozen PPFs and stream growth.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Castle;

namespace Lannoto.Store.Contracts.OptionSupport
{
    public interface IPPFOptions : IOptions
    {
        UInt64 MaxSize { get; }
        int MaxPPFsPerFolderRealm { get; }
        int MaxPPFsPerCloudRealm { get; }
        UInt64 UsableSpaceThreshold { get; }
        UInt64 SpaceReclamationThreshold { get; }
        double OptimizationFreeFrameFraction { get; }
        /// <summary>
        /// WriteThroughMode is a ushort enum ranging from Never to Always.
        /// </summary>
        WriteThroughMode WriteThrough { get; }
        //absolute limit should be 64K frames, so we can index with a 16 bit integer
        int OptimizationBatchSize { get; }
        IEnumerable<FrozenPPFInfo> FrozenPPFs { get; }
        /// <summary>
        /// ExpandStreamIncrement, ExpandStreamMargin and ReadonlyPPFConcurrency are settable; the
        /// other members are read-only.
        /// </summary>
        long ExpandStreamIncrement { get; set; }
        long ExpandStreamMargin { get; set; }
        int ReadonlyPPFConcurrency  { get; set; }
    }
}
