namespace Lannoto.Contracts.Data.DataTransfer
{
    /// <summary>
    /// Settings to be applied to a FileStream
    /// </summary>
    public class StreamOptions
    {
        /// <summary>
        /// Store the position of the stream after failed read e.g. not enough buffer on the far side
        /// </summary>
        public bool ReadReset;
        /// <summary>
        /// Whether to retry network writes on timeout
        /// (aka block a thread until the transfer has succeeded).
        /// </summary>
        public bool NetworkWriteRetries;
        /// <summary>
        /// Whether to call Flush at given intervals 
        /// (to X bytes written or X files openned).
        /// </summary>
        public bool PeriodicalFlushOnNewFile;
        /// <summary>
        /// Calls flush after every write commands
        /// </summary>
        public bool WriteThrough;

        /// <summary>
        /// Creates a new StreamOptions object with default parameters.
        /// </summary>
        public StreamOptions()
        {
            // Every option starts off, so a new StreamOptions gives plain stream behaviour until a
            // caller switches a flag on. Being public fields, they can be changed at any time
            // after construction.
            ReadReset = false;
            NetworkWriteRetries = false;
            PeriodicalFlushOnNewFile = false;
            WriteThrough = false;
        }
    }
}
