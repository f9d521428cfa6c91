/*
 * Converts licensing contract objects into the UI service's brief DTOs and back, and turns a
 * license brief into a one-line status message with a severity. Map(LicenseDetails, reason) builds
 * the brief, using MapTrialDaysLeft for the trial countdown, and MapNull supplies the brief used
 * when there is no license. The three-argument Map reads either kind of brief, so the flags
 * computed here (Verified, Disconnected, DeactivationDays, TrialDaysLeft) decide the message
 * chosen there. ProcessLicenseOverview folds per-license severities into one summary. Day counts
 * are measured against the clock at call time, so a brief goes stale as time passes.
 */
using System.Linq;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Resources.Strings;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using LicenseDetails = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    using System;
    using CannotUseLicenseKeyReason = Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason;
    using LicenseKeyEdition = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition;
    using SubscriptionStatus = Lannoto.Vmb.SharedContracts.Data.Licensing.SubscriptionStatus;

    public static class LicenseMapper
    {
        /// <summary>
        /// Builds the UI brief for one license; failedReason only feeds the
        /// VerificationFailedReason text, and that text is looked up even when the license is
        /// verified.
        /// </summary>
        public static LicenseDetailsBrief Map(LicenseDetails licenseDetails, CannotUseLicenseKeyReason failedReason)
        {
            // Either Spla flag forces the name "Subscription"; otherwise the edition enum's member
            // name is used, and both go through Utilities.AddSpacesToSentence before display.
            var editionName = licenseDetails.Spla || licenseDetails.Spla2
                ? "Subscription"
                : Enum.GetName(typeof(LicenseKeyEdition), licenseDetails.Edition);
            var licenseDetailsBrief = new LicenseDetailsBrief
            {
                LicenseId = licenseDetails.LicenseId,
                Verified = licenseDetails.Edition == LicenseKeyEdition.Trial ||
                           (licenseDetails.Verified == true && !licenseDetails.Deactivated),
                Edition = (int)licenseDetails.Edition,
                LicenseKey = licenseDetails.LicenseKey,
                LicenseType = (int)licenseDetails.Type,
                EditionName = Utilities.AddSpacesToSentence(editionName),
                TrialStartDate = Utilities.FormatDateTime(licenseDetails.TrialStartDate, string.Empty, false, false),
                TechnicalContact = licenseDetails.TechnicalContact,
                TrialDaysLeft = MapTrialDaysLeft(licenseDetails),
                VerificationFailedReason = Utilities.GetResource(typeof(UiStrings),
                    $"str_CannotUseLicenseKey_{Enum.GetName(typeof(CannotUseLicenseKeyReason), failedReason)}"),
                SignedLicenseKey =
                    licenseDetails.Edition == LicenseKeyEdition.Trial ? string.Empty : licenseDetails.SignedLicenseKey,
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
                AllowCloudManagementConsole = licenseDetails.AllowCloudManagementConsole,
                AllowCloudBackup = licenseDetails.AllowCloudBackup,
                AllowDeduplication = licenseDetails.AllowDeduplication,
                AllowInstantBoot = licenseDetails.AllowInstantBoot,
                Spla = licenseDetails.Spla || licenseDetails.Spla2,
                Deactivated = licenseDetails.Deactivated,
                DefaultLicense = licenseDetails.DefaultLicense,
                Disconnected = !licenseDetails.Deactivated && licenseDetails.DeactivationDate != null &&
                               licenseDetails.Verified == true,
                DeactivationDays = (licenseDetails.Spla && licenseDetails.DeactivationDate != null)
                    ? (licenseDetails.DeactivationDate.Value - DateTime.Now).Days + 1
                    : 0,
                DeactivationDate = Utilities.FormatDateTime(licenseDetails.DeactivationDate),
                SubscriptionLimit = licenseDetails.SubscriptionLimit,
                SubscriptionLimitReached = licenseDetails.SubscriptionStatus ==
                                           SubscriptionStatus.DeactivatedSubscribtionLimitReached ||
                                           licenseDetails.SubscriptionStatus ==
                                           SubscriptionStatus.DeactivatedTrialSubscribtionLimitReached ||
                                           licenseDetails.SubscriptionAssignedVms >= licenseDetails.SubscriptionLimit,
                SubscriptionAssignedVms = licenseDetails.SubscriptionAssignedVms,
                SubscriptionStartDate = Utilities.FormatDateTime(licenseDetails.SubscriptionStartDate),
                SubscriptionExpiryDate = Utilities.FormatDateTime(licenseDetails.ExpiryDate),
                SubscriptionRefreshAllowed = licenseDetails.ResetLicenseUsageAllowedAfter is null || (licenseDetails.ResetLicenseUsageAllowedAfter <= DateTime.UtcNow && (
                                                 licenseDetails.SubscriptionStatus ==
                                                 SubscriptionStatus.DeactivatedSubscribtionLimitReached ||
                                                 licenseDetails.SubscriptionStatus ==
                                                 SubscriptionStatus.DeactivatedTrialSubscribtionLimitReached ||
                                                 licenseDetails.SubscriptionAssignedVms >=
                                                 licenseDetails.SubscriptionLimit)),
                AllowCdp = licenseDetails.AllowCdp,
                AllowGfs = licenseDetails.AllowGfs,
                AutoRenewOn = licenseDetails.AutoRenewOn,
                ExpiryDate = Utilities.FormatDateTime(licenseDetails.ExpiryDate),
                SmaExpiryDate = Utilities.FormatDateTime(licenseDetails.SmaExpiryDate),
                ActivationsAllowed = licenseDetails.ActivationsAllowed,
                ActivationsUsed = licenseDetails.ActivationsUsed,
                SubscriptionStatus = (int)licenseDetails.SubscriptionStatus,
                CanAutoRenew = licenseDetails.CanAutoRenew
            };
            return licenseDetailsBrief;
        }

        /// <summary>
        /// Days left are computed for trials only, from the first available of HciTrialEndDate,
        /// ExpiryDate, or TrialStartDate plus 30 days, with the same truncate-then-add-one rule as
        /// DeactivationDays. Non-trials, and trials with none of these dates, return 0, which the
        /// overview Map treats as an expired trial.
        /// </summary>
        private static int MapTrialDaysLeft(LicenseDetails licenseDetails)
        {
            if (licenseDetails.Edition == LicenseKeyEdition.Trial)
            {
                if (licenseDetails.HciTrialEndDate.HasValue)
                {
                    return (licenseDetails.HciTrialEndDate.Value - DateTime.Now).Days + 1;
                }

                if (licenseDetails.ExpiryDate.HasValue)
                {
                    return (licenseDetails.ExpiryDate.Value - DateTime.Now).Days + 1;
                }

                if (licenseDetails.TrialStartDate.HasValue)
                {
                    return (licenseDetails.TrialStartDate.Value.AddDays(30) - DateTime.Now).Days + 1;
                }
            }

            return 0;
        }

        /// <summary>
        /// Copies assignment data, converting the type enum to its int value.
        /// </summary>
        public static LicenseAssignmentsBrief Map(LicenseAssignments licenseAssignments)
        {
            var licenseAssigmentsBrief = new LicenseAssignmentsBrief
            {
                LicenseId = licenseAssignments.LicenseId,
                LicenseType = (int)licenseAssignments.Type,
                LicenseAssigneeNames = licenseAssignments.LicenseAssigneeNames
            };
            return licenseAssigmentsBrief;
        }

        /// <summary>
        /// Brief for the no-license case: unverified with edition Invalid, so the overview Map
        /// stops at its unverified branch and shows the UiExceptions message looked up here, not
        /// the Invalid-edition warning.
        /// </summary>
        public static LicenseDetailsBrief MapNull()
        {
            var licenseDetailsBrief = new LicenseDetailsBrief
            {
                Verified = false,
                Edition = (int)LicenseKeyEdition.Invalid,
                EditionName = "Not Licensed",
                VerificationFailedReason = Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_300")
            };
            return licenseDetailsBrief;
        }

        /// <summary>
        /// Picks a message and severity for one license brief. Checks run in order and the first
        /// match wins, so reordering them changes which issue is reported. licenseOverview starts
        /// as the valid-license text with the edition name and is kept only when Success is
        /// returned.
        /// </summary>
        public static LicenseOverviewSeverity Map(LicenseDetailsBrief licenseDetailsBrief, int virtualMachineCount, out string licenseOverview)
        {
            licenseOverview = string.Format(UiStrings.str_ValidLicense, licenseDetailsBrief.EditionName);
            // An expired trial is reported before the verified check. Because the first Map marks
            // every trial verified, trials otherwise reach the in-progress warning below.
            if (licenseDetailsBrief.Edition == (int)LicenseKeyEdition.Trial && licenseDetailsBrief.TrialDaysLeft <= 0)
            {
                licenseOverview = UiStrings.str_LicenseIssue_TrialExpired;
                return LicenseOverviewSeverity.Error;
            }

            if (!licenseDetailsBrief.Verified)
            {
                if (licenseDetailsBrief.Deactivated)
                {
                    // For a deactivated brief, an empty formatted DeactivationDate selects the
                    // blocked message, and a present one selects the unable-to-connect message.
                    licenseOverview = string.IsNullOrEmpty(licenseDetailsBrief.DeactivationDate) ?
                        UiStrings.str_LicenseIssue_SplaBlockedByLannoto :
                        UiStrings.str_LicenseIssue_SplaUnableToConnect;
                }
                else
                {
                    licenseOverview = licenseDetailsBrief.VerificationFailedReason;
                }
                return LicenseOverviewSeverity.Error;
            }

            if (licenseDetailsBrief.Spla && licenseDetailsBrief.Deactivated)
            {
                licenseOverview = UiStrings.str_LicenseIssue_SplaBlockedByLannoto;
                return LicenseOverviewSeverity.Error;
            }

            if (licenseDetailsBrief.Edition == (int)LicenseKeyEdition.Trial &&
                licenseDetailsBrief.TrialDaysLeft > 0)
            {
                licenseOverview = string.Format(UiStrings.str_LicenseIssue_TrialInProgress,
                    licenseDetailsBrief.TrialDaysLeft);
                return LicenseOverviewSeverity.Warning;
            }

            // Zero or negative activation counts are treated as one, so the Server edition always
            // allows at least 5 VMs.
            var activationsAllowed = licenseDetailsBrief.ActivationsAllowed < 1 ? 1 : licenseDetailsBrief.ActivationsAllowed;

            // Server covers 5 VMs per activation: with 2 activations the cap is 10, and 11 VMs
            // gives a warning formatted with 10 and 11.
            if (licenseDetailsBrief.Edition == (int)LicenseKeyEdition.Server &&
                virtualMachineCount > 5 * activationsAllowed)
            {
                licenseOverview = string.Format(UiStrings.str_LicenseIssue_NotAllVmsProtected, 5 * activationsAllowed, virtualMachineCount);
                return LicenseOverviewSeverity.Warning;
            }

            // The File edition has a fixed cap of 2 VMs regardless of activations.
            if (licenseDetailsBrief.Edition == (int)LicenseKeyEdition.File && virtualMachineCount > 2)
            {
                licenseOverview = string.Format(UiStrings.str_LicenseIssue_NotAllVmsProtected, 2, virtualMachineCount);
                return LicenseOverviewSeverity.Warning;
            }

            if (licenseDetailsBrief.Edition == (int)LicenseKeyEdition.Invalid)
            {
                licenseOverview = UiStrings.str_LicenseIssue_Unknown;
                return LicenseOverviewSeverity.Warning;
            }

            // Spla here is true for either Spla flag of the source license. The message carries
            // DeactivationDays, which is 0 unless the source Spla flag and a deactivation date
            // were both set.
            if (licenseDetailsBrief.Spla && licenseDetailsBrief.Disconnected)
            {
                licenseOverview = string.Format(UiStrings.str_LicenseIssue_SplaDisconnected, licenseDetailsBrief.DeactivationDays);
                return LicenseOverviewSeverity.Warning;
            }

            return LicenseOverviewSeverity.Success;
        }

        /// <summary>
        /// Maps in the opposite direction, from the UI brief back to the contract, sending the
        /// signed key as LicenseKey.
        /// </summary>
        public static SubscriptionLicenseDetails Map(this SubscriptionLicenseDetailsBrief subscriptionLicenseDetailsBrief) => new SubscriptionLicenseDetails()
        {
            TechnicalContactEmail = subscriptionLicenseDetailsBrief.TechnicalContactEmail,
            LicenseKey = subscriptionLicenseDetailsBrief.SignedLicenseKey,
            IsDefaultLicense = subscriptionLicenseDetailsBrief.IsDefaultLicense
        };

        public static LicensingUrlsBrief Map(this LicensingUrls licensingUrls) => new LicensingUrlsBrief()
        {
            BuyLicenseUrl = licensingUrls.BuyLicenseUrl,
            RenewLicenseUrl = licensingUrls.RenewLicenseUrl,
            UpgradeLicenseUrl = licensingUrls.UpgradeLicenseUrl,
            AddSeatsUrl = licensingUrls.AddSeatsUrl
        };

        /// <summary>
        /// Summarises the per-license details in place. Show is set when any detail has severity 1
        /// or 2, and severity 2 outranks 1. The text is the first detail of the winning severity
        /// plus a count of the other severity 1 or 2 details. With no such details, Show is false
        /// and SummarySeverity becomes 4, while LicenseOverview is left unchanged.
        /// </summary>
        public static void ProcessLicenseOverview(LicenseOverviewBrief licenseOverview)
        {
            licenseOverview.Show = licenseOverview.LicenseOverviewDetails.Any(x => x.LicenseSeverity == 1 || x.LicenseSeverity == 2);
            // This is one less than the number of issues, since the first is shown in full. For
            // example, one severity-2 and two severity-1 details give the severity-2 text plus "
            // and 2 other License issue(s)". An empty list gives -1, which is never appended.
            var maxToShow = licenseOverview.LicenseOverviewDetails.Count(x => x.LicenseSeverity == 1 || x.LicenseSeverity == 2) - 1;

            if (licenseOverview.LicenseOverviewDetails.Any(x => x.LicenseSeverity == 2))
            {
                licenseOverview.SummarySeverity = 2;
                licenseOverview.LicenseOverview = $"{licenseOverview.LicenseOverviewDetails.First(x => x.LicenseSeverity == 2).LicenseOverview}";
                if (maxToShow > 0)
                {
                    licenseOverview.LicenseOverview += $" and {maxToShow} other License issue(s)";
                }
                return;
            }

            if (licenseOverview.LicenseOverviewDetails.Any(x => x.LicenseSeverity == 1))
            {
                licenseOverview.SummarySeverity = 1;
                licenseOverview.LicenseOverview = $"{licenseOverview.LicenseOverviewDetails.First(x => x.LicenseSeverity == 1).LicenseOverview}";
                if (maxToShow > 0)
                {
                    licenseOverview.LicenseOverview += $" and {maxToShow} other License issue(s)";
                }
                return;
            }
            licenseOverview.SummarySeverity = 4;
        }
    }
}
