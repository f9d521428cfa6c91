namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// This enumeration describes when the write-through flag of the write stream of a PPF is on.
    /// </summary>
    /// <remarks>
    /// The following logic based on the wrings operation type and the possible file systems was
    /// arrived at to select the mode for day to day operations:
    /// 
    /// - network file system: Network is the only viable option. Local would introduce a very
    ///   weak marginal at a high cost in performance.
    /// - Ntfs : No modification scenario. If drives experiencing memory corruption, low quality
    ///   cables can make a case for Local mode, but there is no recovery for ntfs anyway.
    /// - ReFs: This is the Extra Crash Consistency point. If working with virtualized ReFs, Local
    ///   would make things worse.
    /// - ? : Default to Network. If outside of ETW mode, local becomescomplicated with functoin
    ///   calls to the peripherals.
    /// </remarks>
    public enum WriteThroughMode : ushort
    {
        /// <summary>
        /// Never and Always are the two extremes; Network and Local turn write-through on only for
        /// that kind of file system.
        /// </summary>
        Never = 0,
        Network = 1,
        Local = 2,
        /// <summary>
        /// Value 3 equals Network | Local if the values are read as bits.
        /// </summary>
        Always = 3,
    }
}
