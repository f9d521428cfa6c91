/*
 * Pairs a HostBase with the HostIssueType values flagged against it. After construction, FlagIssue
 * is the only way to change that set, adding or removing one value per call. The query methods
 * report whether any issue, or one particular issue, is present.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Lannoto.Contracts.Dto
{
    public class HostIssuePair
    {
        public HostIssuePair(HostBase host, List<HostIssueType> issues = null)
        {
            Host = host;
            // A null argument becomes an empty list. A non-null list is kept by reference, so the
            // caller's list and this object change together.
            Issues = issues ?? new List<HostIssueType>();
        }

        public HostBase Host { get; set; }
        private List<HostIssueType> Issues { get; }

        /// <summary>
        /// AddIssue inserts the type if it is absent; any other flag value removes it if present.
        /// Exceptions are passed to logProvider when one is given and are otherwise swallowed.
        /// </summary>
        public void FlagIssue(HostIssueType hostIssueType, HostIssueFlag hostIssueFlag, ILogProvider logProvider = null)
        {
            try
            {
                if (hostIssueFlag.Equals(HostIssueFlag.AddIssue))
                {
                    if (Issues.Any(x => x.Equals(hostIssueType)))
                        return;

                    Issues.Add(hostIssueType);
                    return;
                }

                if (!Issues.Any(x => x.Equals(hostIssueType)))
                    return;

                // If a list passed to the constructor held the same type twice, SingleOrDefault
                // throws and the catch below handles it, leaving the list unchanged.
                var toRemove = Issues.SingleOrDefault(x => x.Equals(hostIssueType));
                Issues.Remove(toRemove);
            }
            catch (Exception ex)
            {
                logProvider?.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        public bool HasIssues()
        {
            return Issues.Any();
        }

        public bool IncompatibleVersion()
        {
            return Issues.Any(x => x.Equals(HostIssueType.IncompatibleVersion));
        }

        public bool SwitchedOff()
        {
            return Issues.Any(x => x.Equals(HostIssueType.SwitchedOff));
        }

        public bool LicenseIssues()
        {
            return Issues.Any(x => x.Equals(HostIssueType.LicenseIssue));
        }

        public bool MissingHostOsType()
        {
            return Issues.Any(x => x.Equals(HostIssueType.MissingHostOsType));
        }
    }
}
