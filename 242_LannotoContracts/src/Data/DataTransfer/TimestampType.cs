namespace Lannoto.Contracts.Data.DataTransfer
{
    /// <summary>
    /// This selects which of the two RestoreHistory timestamps to use.
    /// </summary>
    public enum TimestampType
    {
        OperationTimestamp,
        VersionTimestamp,
        // The offsite server library's (264) names. Its restore looks the entry up by the same
        // time that its store session restores, the version's.
        OperationBased = VersionTimestamp,
        SystemVersion = VersionTimestamp,
    }
}
