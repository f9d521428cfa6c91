namespace Lannoto.Contracts.Data.FileLevelRestore
{
    /// <summary>
    /// ResilientFileSystemDetected is reported separately from UnsupportedFileSystem.
    /// </summary>
    public enum FileLevelRestoreOpenPartitionResult
    {
        Success,
        Fail,
        UnsupportedFileSystem,
        InvalidDiskId,
        OperationInProgress,
        NotPartitioned,
        InvalidPartitionId,
        OpenPartitionStreamFail,
        ResilientFileSystemDetected
    };
}
