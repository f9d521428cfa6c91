/*
 * Converts licensing data into UI brief objects and reduces them to an overview message with a
 * severity. The first Map derives flags and day counts from LicenseDetails, and MapNull builds the
 * brief used when no license is available. The second Map takes such a brief plus a VM count and
 * runs ordered checks, where the first check that matches decides the message and severity.
 * ProcessLicenseOverview then merges per-host results into a single summary line.
 */
using System;
using System.Linq;
using System.Resources;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Resources.Strings;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface.Dto;

namespace Lannoto.UI.Service.Mappers
{
    public static class LicenseMapper
    {

        /// <summary>
        /// Disconnected means the license is not deactivated, is verified and has a deactivation
        /// date. DeactivationDays is computed only when the Spla flag (not Spla2) is set and a
        /// deactivation date exists, and it counts whole days until that date plus one.
        /// </summary>
        public static LicenseDetailsBrief Map(LicenseDetails licenseDetails, CannotUseLicenseKeyReason failedReason)
        {

            // Either SPLA flag overrides the edition enum name.
            var edition = licenseDetails.Spla || licenseDetails.Spla2 ? "SPLA" : Enum.GetName(typeof(LicenseKeyEdition), licenseDetails.Edition);

            // Edition 0 counts as verified without a key check. TrialDaysLeft is (start + 30 days
            // − now).Days + 1: a trial started 10 days and 2 hours ago gives 19 days 22 hours, so
            // 19 + 1 = 20. Without a start date it is 0, which the overview later treats as an
            // expired trial. The signed key is blanked for edition 0.
            return new LicenseDetailsBrief
            {
                Verified = licenseDetails.Edition == 0 || (licenseDetails.Verified.HasValue && licenseDetails.Verified.Value && !licenseDetails.Deactivated), 
                Edition = (int) licenseDetails.Edition,
                EditionName = edition,
                TrialStartDate =
                    Utilities.FormatDateTime(licenseDetails.TrialStartDate, string.Empty),
                TrialDaysLeft = licenseDetails.Edition == 0
                    ? (licenseDetails.TrialStartDate.HasValue ? (licenseDetails.TrialStartDate.Value.AddDays(30) - DateTime.Now).Days + 1 : 0)
                    : 0,
                VerificationFailedReason = Utilities.GetResource(typeof(UiStrings), string.Format("str_CannotUseLicenseKey_{0}", Enum.GetName(typeof(CannotUseLicenseKeyReason), failedReason))),
                SignedLicenseKey = licenseDetails.Edition == 0 ? string.Empty : licenseDetails.SignedLicenseKey,
                AllowedHyperVGuests = licenseDetails.AllowedGuests,
                AllowedBackInTimeRestore = licenseDetails.AllowedBackInTimeRestore,
                AllowRestoreAs = licenseDetails.AllowRestoreAs,
                AllowRestoreImport = licenseDetails.AllowRestoreImport,
                AllowFileLevelRestore = licenseDetails.AllowFileLevelRestore,
                AllowClusterSupport = licenseDetails.AllowClusterSupport,
                AllowEncryption = licenseDetails.AllowEncryption,
                AllowExchangeRestore = licenseDetails.AllowExchangeRestore,
                AllowOffsiteCopies = licenseDetails.AllowOffsiteCopies,
                AllowCentralManagementConsole = licenseDetails.AllowCentralManagementConsole,
                Spla = licenseDetails.Spla || licenseDetails.Spla2,
                Deactivated = licenseDetails.Deactivated,
                Disconnected = !licenseDetails.Deactivated && licenseDetails.DeactivationDate.HasValue && licenseDetails.Verified.HasValue && licenseDetails.Verified.Value,
                DeactivationDays = licenseDetails.Spla && licenseDetails.DeactivationDate.HasValue ? (licenseDetails.DeactivationDate.Value - DateTime.Now).Days + 1 : 0,
                DeactivationDate = Utilities.FormatDateTime(licenseDetails.DeactivationDate, string.Empty)
            };
        }

        /// <summary>
        /// Represents the absence of a license as unverified edition 5, with the failure reason
        /// taken from a fixed UI exception resource.
        /// </summary>
        public static LicenseDetailsBrief MapNull()
        {
            return new LicenseDetailsBrief
            {
                Verified = false,
                Edition = 5,
                EditionName = "Not Licensed",
                VerificationFailedReason = Utilities.GetResource(typeof (UiExceptions), "ALTERR_USERINTERFACESERVICE_300"),
            };
        }

        /// <summary>
        /// Starts from the valid-license text and returns Success unless one of the checks below
        /// matches first. Error checks come before warnings, so their order decides which message
        /// wins.
        /// </summary>
        public static LicenseOverviewSeverity Map(LicenseDetailsBrief licenseDetailsBrief, int virtualMachineCount, out string licenseOverview)
        {
            licenseOverview = string.Format(UiStrings.str_ValidLicense, licenseDetailsBrief.EditionName);

            // Checked before verification, because a trial is always Verified and would otherwise
            // never report expiry.
            if (licenseDetailsBrief.Edition == 0 && licenseDetailsBrief.TrialDaysLeft <= 0)
            {
                licenseOverview = UiStrings.str_LicenseIssue_TrialExpired;
                return LicenseOverviewSeverity.Error;
            }

            if (!licenseDetailsBrief.Verified)
            {
                // A deactivated license with no deactivation date reads as blocked, and one with a
                // date reads as unable to connect; a license that is not deactivated shows the
                // resolved verification failure reason.
                licenseOverview = licenseDetailsBrief.Deactivated ? 
                    string.IsNullOrEmpty(licenseDetailsBrief.DeactivationDate) ? UiStrings.str_LicenseIssue_SplaBlockedByLannoto :
                    UiStrings.str_LicenseIssue_SplaUnableToConnect : 
                    licenseDetailsBrief.VerificationFailedReason;
                return LicenseOverviewSeverity.Error;
            }

            if (licenseDetailsBrief.Spla && licenseDetailsBrief.Deactivated)
            {
                licenseOverview = UiStrings.str_LicenseIssue_SplaBlockedByLannoto;
                return LicenseOverviewSeverity.Error;
            }

            // The trial countdown shows as a warning, not an error, while days remain.
            if (licenseDetailsBrief.Edition == 0 && licenseDetailsBrief.TrialDaysLeft > 0)
            {
                licenseOverview = string.Format(UiStrings.str_LicenseIssue_TrialInProgress, licenseDetailsBrief.TrialDaysLeft);
                return LicenseOverviewSeverity.Warning;
            }
            
            // Editions 2 and 1 cap protected VMs at 5 and 2; for example, edition 1 with 3 VMs
            // reports 2 of 3 protected.
            if (licenseDetailsBrief.Edition == 2 && virtualMachineCount > 5)
            {
                licenseOverview = string.Format(UiStrings.str_LicenseIssue_NotAllVmsProtected, 5, virtualMachineCount);
                return LicenseOverviewSeverity.Warning;
            }

            if (licenseDetailsBrief.Edition == 1 && virtualMachineCount > 2)
            {
                licenseOverview = string.Format(UiStrings.str_LicenseIssue_NotAllVmsProtected, 2, virtualMachineCount);
                return LicenseOverviewSeverity.Warning;
            }

            // The unknown-license warning is reached only by a brief that passed the verification
            // check.
            if (licenseDetailsBrief.Edition == 5)
            {
                licenseOverview = UiStrings.str_LicenseIssue_Unknown;
                return LicenseOverviewSeverity.Warning;
            }
            
            // SPLA disconnection warns with the days remaining until deactivation.
            if (licenseDetailsBrief.Spla && licenseDetailsBrief.Disconnected)
            {
                licenseOverview = string.Format(UiStrings.str_LicenseIssue_SplaDisconnected, licenseDetailsBrief.DeactivationDays);
                return LicenseOverviewSeverity.Warning;
            }

            return LicenseOverviewSeverity.Success;
        }

        /// <summary>
        /// Severities 1 and 2 count as issues, and 2 takes precedence over 1. The summary uses the
        /// first detail of the highest severity present; for example, details with severities 2, 1,
        /// 1 give "host - text and 2 other License issue(s)".
        /// </summary>
        public static void ProcessLicenseOverview(LicenseOverviewBrief licenseOverview)
        {
            licenseOverview.Show = licenseOverview.LicenseOverviewDetails.Any(x => x.LicenseSeverity == 2 || x.LicenseSeverity == 1);

            // The count excludes the detail that is named in the summary; it is only read inside
            // the branches below, where at least one issue exists.
            var additionalIssues = (licenseOverview.LicenseOverviewDetails.Count(x => x.LicenseSeverity == 2 || x.LicenseSeverity == 1)) - 1;

            if (licenseOverview.LicenseOverviewDetails.Any(x => x.LicenseSeverity == 2))
            {
                licenseOverview.SummarySeverity = 2;
                licenseOverview.LicenseOverview = string.Format("{0} - {1}", licenseOverview.LicenseOverviewDetails.First(x => x.LicenseSeverity == 2).HostLabel, licenseOverview.LicenseOverviewDetails.First(x => x.LicenseSeverity == 2).LicenseOverview);
                if (additionalIssues > 0)
                {
                    licenseOverview.LicenseOverview += string.Format(" and {0} other License issue(s)", additionalIssues);
                }

                return;
            }

            if (licenseOverview.LicenseOverviewDetails.Any(x => x.LicenseSeverity == 1))
            {
                licenseOverview.SummarySeverity = 1;
                licenseOverview.LicenseOverview = string.Format("{0} - {1}", licenseOverview.LicenseOverviewDetails.First(x => x.LicenseSeverity == 1).HostLabel, licenseOverview.LicenseOverviewDetails.First(x => x.LicenseSeverity == 1).LicenseOverview);
                if (additionalIssues > 0)
                {
                    licenseOverview.LicenseOverview += string.Format(" and {0} other License issue(s)", additionalIssues);
                }
                return;
            }

            // When no issues are found, severity 4 is set and LicenseOverview is left unchanged.
            licenseOverview.SummarySeverity = 4;
        }
    }
}
