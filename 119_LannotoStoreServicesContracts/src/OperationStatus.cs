namespace Lannoto.Store.Services.Contracts
{
    /// <summary>
    /// Value of the status of an <see cref="Operation"/>
    /// </summary>
    public enum OperationStatus
    {
        /// <summary>
        /// The operation is still running
        /// </summary>
        InProgress = 0,

        /// <summary>
        /// The operation has completed successfully
        /// </summary>
        Success = 1,

        /// <summary>
        /// The operation has encountered an error
        /// </summary>
        Fail = 2,

        /// <summary>
        /// The operation has completed with a warning
        /// </summary>
        Warning = 3,

        /// <summary>
        /// Replication was able to discover a chain reaching from one end of the chain to the other but the data was incomplete so it cannot use that data.
        /// </summary>
        Postponed = 4,

        /// <summary>
        /// Communication with the store endpoint has experienced an interruption.
        /// </summary>
        Disconnected = 5,
    }
}
