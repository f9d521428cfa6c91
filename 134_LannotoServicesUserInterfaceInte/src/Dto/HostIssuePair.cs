/*
 * Reads and sets issue flags on a wrapped HostBase, whose IssueFlags map each HostIssueType to a
 * bitwise HostIssueFlag value. FlagIssue dispatches on the flag to per-flag Flag methods. The
 * query methods each test single bits under one key, and HasIssues combines them. Host must be set
 * before any query, since each one dereferences it.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    public partial class HostIssuePair
    {
        public HostBase Host { get; set; }

        public void FlagIssue(HostIssueType hostIssueType, HostIssueFlag hostIssueFlag, ILogProvider logProvider = null)
        {
            // A flag value that matches no case falls through with no effect.
            switch (hostIssueFlag)
            {
                case HostIssueFlag.IncompatibleVersion:
                    FlagIncompatibleVersion(logProvider);
                    break;
                case HostIssueFlag.SwitchedOff:
                    FlagSwitchedOff(logProvider);
                    break;
                case HostIssueFlag.LicenseIssues:
                    FlagLicenseIssue(logProvider);
                    break;
                case HostIssueFlag.MissingHostOsType:
                    FlagMissingHostOsType(logProvider);
                    break;
                case HostIssueFlag.UpdateRequired:
                    FlagUpdateRequired(logProvider);
                    break;
            }
        }

        public bool HasIssues()
        { 
            // UpdateRequired counts here only through SwitchedOff, which accepts it under the
            // Power key.
            return IncompatibleVersion() || SwitchedOff() || LicenseIssues() || MissingHostOsType();
        }

        public bool IncompatibleVersion()
        {
            // ContainsKey guards the indexer, so an absent key yields false instead of throwing.
            // For example, a Connection entry of IncompatibleVersion combined with any other flag
            // still returns true, because only that bit is masked.
            return Host.IssueFlags.ContainsKey(HostIssueType.Connection) && (Host.IssueFlags[HostIssueType.Connection] & HostIssueFlag.IncompatibleVersion) != 0;
        }

        public bool SwitchedOff()
        {
            if (!Host.IssueFlags.ContainsKey(HostIssueType.Power)) return false;

            var powerIssues = Host.IssueFlags[HostIssueType.Power];

            return (powerIssues & HostIssueFlag.UpdateRequired) != 0 || (powerIssues & HostIssueFlag.SwitchedOff) != 0;
        }

        public bool LicenseIssues()
        {
            return Host.IssueFlags.ContainsKey(HostIssueType.License) && (Host.IssueFlags[HostIssueType.License] & HostIssueFlag.LicenseIssues) != 0;
        }

        public bool MissingHostOsType()
        {
            return Host.IssueFlags.ContainsKey(HostIssueType.Compatibility) && (Host.IssueFlags[HostIssueType.Compatibility] & HostIssueFlag.MissingHostOsType) != 0;
        }
    }
}
