/*
 * Kinds of issue a host can have, numbered 0 to 14 in declared order.
 */
namespace Lannoto.Contracts.Dto
{
    public enum HostIssueType
    {
        IncompatibleVersion,
        SwitchedOff,
        LicenseIssue,
        MissingHostOsType,
        // Appended for the issue types the engine (221) raises.
        ApplianceConnection,
        BackupAgentIssue,
        CannotConnectToIps,
        CannotConnectToSubAgent,
        Connectivity,
        InvalidCredentials,
        InvalidLicenseKey,
        /// <summary>
        /// License (11) and LicenseIssue (2), like MissingOsType (12) and MissingHostOsType (3),
        /// are distinct values, not aliases.
        /// </summary>
        License,
        MissingOsType,
        SubagentUpToDate,
        Version
    }
}
