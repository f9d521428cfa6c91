namespace Lannoto.Store.Services.Contracts
{
    /// <summary>
    /// Type definition for an <see cref="Operation"/>
    /// </summary>
    public enum OperationType
    {
        /// <summary>
        /// A target backup
        /// </summary>
        TargetBackup = 0,

        /// <summary>
        /// A source readonly operation
        /// </summary>
        SourceReadonly = 1,

        /// <summary>
        /// A retention cleanup operation
        /// This operation deletes unused tags and inactive chunks that were past the entity and tag retention time.
        /// </summary>
        RetentionCleanup = 2,

        /// <summary>
        /// An entity retention operation
        /// </summary>
        EntityRetention = 3,
    }
}
