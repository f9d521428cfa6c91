namespace Lannoto.Contracts.Data.Jobs.OperationRetrospective
{
    // ReSharper disable once ClassCanBeSealed.Global
    /// <inheritdoc />
    public class OffsiteRestoreRetrospective : BaseOperationRetrospective
    {
        #region Properties

        /// <summary>
        /// ID of the user requesting this restore.
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// Name of the user requesting this restore.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Host details object from when the backup was taken
        /// </summary>
        public Config.Host OriginalHost { get; set; }

        /// <summary>
        /// Host details object for the host we are restoring to
        /// </summary>
        public Config.Host RestoreToHost { get; set; }

        /// <summary>
        /// Virtual Machine details object from when the backup was taken
        /// </summary>
        public Config.VirtualMachine OriginalVirtualMachine { get; set; }

        /// <summary>
        /// Configured Virtual Machine details object from this offsite restore
        /// </summary>
        public Config.VirtualMachine RestoredAsVirtualMachine { get; set; }

        /// <summary>
        /// Backup Location details object from when the backup was taken
        /// </summary>
        public Config.BackupLocation RestoredFromLocation { get; set; }

        #endregion
    }
}
