using System;

namespace Lannoto.Common.Tracing
{

    /// <summary>
    /// This enum is meant to be exhaustive. But ultimately it's up to each source to define a largely comaptible enum.
    /// </summary>
    [Serializable]
    public enum TraceLevel
    {
        /// <summary>
        /// Off and All sit at the integer extremes so every level lies strictly between them; the
        /// gaps leave room for source-defined levels.
        /// </summary>
        Off = Int32.MaxValue,
        Fatal = 110000,
        Error = 70000,
        Warn = 60000,
        Transition = 50000,
        Info = 40000,
        Debug = 30000,
        Trace = 20000,
        Verbose = 10000,
        All = Int32.MinValue,
    }

}
