namespace Lannoto.Contracts.Dto
{
    /// <summary>
    /// IncompatibleVersion is 0, so a default value of this type means IncompatibleVersion.
    /// </summary>
    public enum HostIssueType
    {
        IncompatibleVersion,
        SwitchedOff,
        LicenseIssue,
        MissingHostOsType
    }
}
