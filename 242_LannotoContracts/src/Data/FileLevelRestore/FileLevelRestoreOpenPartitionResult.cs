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
        ResilientFileSystemDetected,
        // The backup agent's (259) name for a failure to open the partition.
        GeneralError = Fail
    };
}
