/*
 * Turns licensing data from the shared contracts into the flat brief objects the worker returns,
 * and reduces those briefs to a status message for the user. The first Map flattens
 * LicenseDetails. It uses MapTrialDaysLeft for the trial countdown and a resource lookup for the
 * failure text, while MapNull supplies a fixed not-licensed brief. The severity Map reads such a
 * brief plus a VM count, applies an ordered series of checks, and returns a severity with a
 * message through its out parameter. ProcessLicenseOverview then folds several per-license results
 * into one summary, and the remaining overloads copy fields across.
 */
using System;
using System.Linq;
using System.Resources;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Dto;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Utilities = Lannoto.Services.Agent.Worker.Helpers.Utilities;
using CannotUseLicenseKeyReason = Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason;
using LicenseKeyEdition = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition;
using SubscriptionStatus = Lannoto.Vmb.SharedContracts.Data.Licensing.SubscriptionStatus;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    /// <summary>
    /// Holds no fields, so the methods share no state and can be called in any order.
    /// ProcessLicenseOverview is the only one that changes its argument rather than building a new
    /// object.
    /// </summary>
    public static class LicenseMapper
    {
        /// <summary>
        ///     Builds the brief license details from license details.
        /// </summary>
        /// <param name="licenseDetails">The license details.</param>
        /// <param name="failedReason">The failed reason.</param>
        /// <returns></returns>
        public static LicenseDetailsBrief Map(Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails licenseDetails,
            CannotUseLicenseKeyReason failedReason)
        {
            // Either subscription flag forces the name "Subscription". Otherwise the enum member's
            // name for Edition is used, and Enum.GetName gives null for a value with no named
            // member.
            string edition = (licenseDetails.Spla || licenseDetails.Spla2) ? "Subscription" : Enum.GetName(typeof(LicenseKeyEdition), licenseDetails.Edition);
            // Verified is always true for edition 0; otherwise it needs Verified == true and
            // Deactivated false. SignedLicenseKey is blanked for edition 0. The failure text is
            // looked up under "str_CannotUseLicenseKey_" plus the reason's enum name. Disconnected
            // means verified and not deactivated yet with a DeactivationDate. DeactivationDays
            // uses the Days + 1 rounding of MapTrialDaysLeft, only when Spla (not Spla2) is set.
            // SubscriptionLimitReached is true on either cancel status or when assigned VMs reach
            // the limit (limit 10, 10 assigned → true). SubscriptionRefreshAllowed is true with no
            // reset time, or, since && binds before ||, once that time has passed and the limit
            // test holds.
            return new LicenseDetailsBrief
            {
                LicenseId = licenseDetails.LicenseId,
                LicenseKey = licenseDetails.LicenseKey,
                Verified = licenseDetails.Edition == (LicenseKeyEdition)0 || (licenseDetails.Verified == true && !licenseDetails.Deactivated),
                Edition = (int)licenseDetails.Edition,
                LicenseType = (int)licenseDetails.Type,
                EditionName = Utilities.AddSpacesToSentence(edition),
                TrialStartDate = Utilities.FormatDateTime(licenseDetails.TrialStartDate, string.Empty),
                TechnicalContact = licenseDetails.TechnicalContact,
                TrialDaysLeft = MapTrialDaysLeft(licenseDetails),
                VerificationFailedReason = Utilities.GetResource(UiStrings.ResourceManager, String.Format("str_CannotUseLicenseKey_{0}", Enum.GetName(typeof(CannotUseLicenseKeyReason), failedReason))),
                SignedLicenseKey = licenseDetails.Edition == (LicenseKeyEdition)0 ? string.Empty : licenseDetails.SignedLicenseKey,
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
                Disconnected = !licenseDetails.Deactivated && licenseDetails.DeactivationDate != null && licenseDetails.Verified == true,
                DeactivationDays = licenseDetails.Spla ? (licenseDetails.DeactivationDate == null ? 0 : (licenseDetails.DeactivationDate.Value - DateTime.Now).Days + 1) : 0,
                DeactivationDate = Utilities.FormatDateTime(licenseDetails.DeactivationDate, string.Empty),
                SubscriptionLimit = licenseDetails.SubscriptionLimit,
                SubscriptionLimitReached = licenseDetails.SubscriptionStatus == SubscriptionStatus.AutomaticallyCanceledRequiresAction ||
                                           licenseDetails.SubscriptionStatus == SubscriptionStatus.SubscriptionCanceled ||
                                           licenseDetails.SubscriptionAssignedVms >= licenseDetails.SubscriptionLimit,
                SubscriptionAssignedVms = licenseDetails.SubscriptionAssignedVms,
                SubscriptionStartDate = Utilities.FormatDateTime(licenseDetails.SubscriptionStartDate, string.Empty),
                SubscriptionExpiryDate = Utilities.FormatDateTime(licenseDetails.ExpiryDate, string.Empty),
                SubscriptionRefreshAllowed = licenseDetails.ResetLicenseUsageAllowedAfter == null ||
                                             licenseDetails.ResetLicenseUsageAllowedAfter <= DateTime.UtcNow &&
                                             (licenseDetails.SubscriptionStatus ==
                                              SubscriptionStatus.AutomaticallyCanceledRequiresAction ||
                                              licenseDetails.SubscriptionStatus == SubscriptionStatus.SubscriptionCanceled ||
                                              licenseDetails.SubscriptionAssignedVms >= licenseDetails.SubscriptionLimit),
                AllowCdp = licenseDetails.AllowCdp,
                AllowGfs = licenseDetails.AllowGfs,
                AutoRenewOn = licenseDetails.AutoRenewOn,
                ExpiryDate = Utilities.FormatDateTime(licenseDetails.ExpiryDate, string.Empty),
                SmaExpiryDate = Utilities.FormatDateTime(licenseDetails.SmaExpiryDate, string.Empty),
                ActivationsAllowed = licenseDetails.ActivationsAllowed,
                ActivationsUsed = licenseDetails.ActivationsUsed,
                SubscriptionStatus = (int)licenseDetails.SubscriptionStatus,
                CanAutoRenew = licenseDetails.CanAutoRenew
            };
        }

        /// <summary>
        /// Returns trial days left only for edition 0, and every other edition gets 0. The dates
        /// are tried in the order HciTrialEndDate, ExpiryDate, then TrialStartDate plus 30 days,
        /// and the first non-null one wins.
        /// </summary>
        private static int MapTrialDaysLeft(Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails licenseDetails)
        {
            if (licenseDetails.Edition == (LicenseKeyEdition)0)
            {
                // TimeSpan.Days truncates toward zero, so the + 1 counts a partly used day. An end
                // 36 hours ahead gives 1 + 1 = 2, and one 12 hours past gives 0 + 1 = 1, so the
                // result reaches 0 only once the end is a full day gone.
                if (licenseDetails.HciTrialEndDate != null)
                    return (licenseDetails.HciTrialEndDate.Value - DateTime.Now).Days + 1;
                if (licenseDetails.ExpiryDate != null)
                    return (licenseDetails.ExpiryDate.Value - DateTime.Now).Days + 1;
                // For a start 10 days 2 hours ago, the end is 19 days 22 hours away; Days gives
                // 19, so the result is 20.
                if (licenseDetails.TrialStartDate != null)
                    return (licenseDetails.TrialStartDate.Value.AddDays(30) - DateTime.Now).Days + 1;
            }
            // Also reached for edition 0 when all three dates are null, and the severity Map reads
            // the resulting 0 as an expired trial.
            return 0;
        }

        /// <summary>
        ///     Builds the brief license assignments details from license details.
        /// </summary>
        /// <param name="licenseAssignments">The license details.</param>
        /// <returns></returns>
        public static LicenseAssignmentsBrief Map(Lannoto.Contracts.Data.Licensing.LicenseAssignments licenseAssignments)
        {
            return new LicenseAssignmentsBrief
            {
                LicenseId = licenseAssignments.LicenseId,
                LicenseType = (int)licenseAssignments.Type,
                LicenseAssigneeNames = licenseAssignments.LicenseAssigneeNames
            };
        }

        /// <summary>
        ///     Maps brief license details with not licensed values.
        /// </summary>
        public static LicenseDetailsBrief MapNull()
        {
            // Because Verified is false here, the severity Map returns Error with this resource
            // text at its not-verified check. It never reaches its separate edition 5 check for
            // this brief.
            return new LicenseDetailsBrief
            {
                Verified = false,
                Edition = 5,
                EditionName = "Not Licensed",
                VerificationFailedReason = Utilities.GetResource(UiExceptions.ResourceManager, "ALTERR_USERINTERFACESERVICE_300")
            };
        }

        /// <summary>
        /// Checks run in a fixed order and the first match returns, so earlier rules win. The order
        /// is: expired trial, not verified, blocked subscription, trial in progress, VM limits for
        /// editions 2 and 1, edition 5, then disconnected subscription. With no match the result is
        /// Success and the valid-license text set first remains.
        /// </summary>
        public static LicenseOverviewSeverity Map(LicenseDetailsBrief licenseDetailsBrief, int virtualMachineCount,
            out string licenseOverview)
        {
            licenseOverview = string.Format(UiStrings.str_ValidLicense, licenseDetailsBrief.EditionName);

            // A TrialDaysLeft of 0 or below counts as expired.
            var trialExpired = licenseDetailsBrief.Edition == 0 && licenseDetailsBrief.TrialDaysLeft <= 0;
            if (trialExpired)
            {
                licenseOverview = UiStrings.str_LicenseIssue_TrialExpired;
                return LicenseOverviewSeverity.Error;
            }

            if (!licenseDetailsBrief.Verified)
            {
                if (licenseDetailsBrief.Deactivated)
                {
                    // An empty DeactivationDate string picks the blocked message, and a set one
                    // picks the unable-to-connect message.
                    licenseOverview = String.IsNullOrEmpty(licenseDetailsBrief.DeactivationDate) ? UiStrings.str_LicenseIssue_SplaBlockedByLannoto : UiStrings.str_LicenseIssue_SplaUnableToConnect;
                }
                else
                {
                    licenseOverview = licenseDetailsBrief.VerificationFailedReason;
                }

                return LicenseOverviewSeverity.Error;
            }

            // Reached only when Verified is true. For briefs from the first Map that means edition
            // 0, since any other edition that is Deactivated gets Verified false.
            if (licenseDetailsBrief.Spla && licenseDetailsBrief.Deactivated)
            {
                licenseOverview = UiStrings.str_LicenseIssue_SplaBlockedByLannoto;
                return LicenseOverviewSeverity.Error;
            }

            if (licenseDetailsBrief.Edition == 0 && licenseDetailsBrief.TrialDaysLeft > 0)
            {
                licenseOverview = String.Format(UiStrings.str_LicenseIssue_TrialInProgress,
                    licenseDetailsBrief.TrialDaysLeft);
                return LicenseOverviewSeverity.Warning;
            }

            // Counts below 1 are raised to 1, so the edition 2 limit never drops under 5.
            // ActivationsAllowed 0 gives 5 VMs and 3 gives 15, so 16 VMs with 3 activations yields
            // the warning with 15 and 16.
            var activationsAllowed = licenseDetailsBrief.ActivationsAllowed < 1
                ? 1
                : licenseDetailsBrief.ActivationsAllowed;

            if (licenseDetailsBrief.Edition == 2 && virtualMachineCount > (5 * activationsAllowed))
            {
                licenseOverview = String.Format(UiStrings.str_LicenseIssue_NotAllVmsProtected, 5 * activationsAllowed,
                    virtualMachineCount);
                return LicenseOverviewSeverity.Warning;
            }

            if (licenseDetailsBrief.Edition == 1 && virtualMachineCount > 2)
            {
                licenseOverview = String.Format(UiStrings.str_LicenseIssue_NotAllVmsProtected, 2,
                    virtualMachineCount);
                return LicenseOverviewSeverity.Warning;
            }

            if (licenseDetailsBrief.Edition == 5)
            {
                licenseOverview = UiStrings.str_LicenseIssue_Unknown;
                return LicenseOverviewSeverity.Warning;
            }

            // DeactivationDays is 0 unless the first Map saw Spla with a DeactivationDate.
            if (licenseDetailsBrief.Spla && licenseDetailsBrief.Disconnected)
            {
                licenseOverview = String.Format(UiStrings.str_LicenseIssue_SplaDisconnected, licenseDetailsBrief.DeactivationDays);
                return LicenseOverviewSeverity.Warning;
            }

            return LicenseOverviewSeverity.Success;
        }

        /// <summary>
        /// Maps a stripped-down license details DTO representation to a richer detail domain model.
        /// </summary>
        /// <param name="subscriptionLicenseDetailsBrief">The stripped-down license details.</param>
        public static SubscriptionLicenseDetails Map(this Lannoto.Contracts.Dto.SubscriptionLicenseDetailsBrief subscriptionLicenseDetailsBrief)
        {
            return new SubscriptionLicenseDetails
            {
                TechnicalContactEmail = subscriptionLicenseDetailsBrief.TechnicalContactEmail,
                LicenseKey = subscriptionLicenseDetailsBrief.SignedLicenseKey,
				IsDefaultLicense = subscriptionLicenseDetailsBrief.IsDefaultLicense
            };
        }

        /// <summary>
        /// Maps a richer detail domain model representation to a stripped-down license details DTO.
        /// </summary>
        /// <param name="licensingUrls">The rich license details.</param>
        public static LicensingUrlsBrief Map(this Lannoto.Contracts.Data.Licensing.LicensingUrls licensingUrls)
        {
            return new LicensingUrlsBrief
            {
                BuyLicenseUrl = licensingUrls.BuyLicenseUrl,
                RenewLicenseUrl = licensingUrls.RenewLicenseUrl,
                UpgradeLicenseUrl = licensingUrls.UpgradeLicenseUrl,
                AddSeatsUrl = licensingUrls.AddSeatsUrl,
            };
        }

        /// <summary>
        /// Summarises per-license results in place. Show becomes true when any item has severity 1
        /// or 2; severity 2 takes precedence over 1, and the first item at the winning level
        /// supplies the headline. If no item has either value, SummarySeverity becomes 4 and
        /// LicenseOverview keeps its previous value.
        /// </summary>
        public static void ProcessLicenseOverview(LicenseOverviewBrief licenseOverview)
        {
            licenseOverview.Show =
                licenseOverview.LicenseOverviewDetails.Any(x => x.LicenseSeverity == 2 || x.LicenseSeverity == 1);

            var otherItems = licenseOverview.LicenseOverviewDetails.Count(x =>
                x.LicenseSeverity == 2 ||
                x.LicenseSeverity == 1);
            // The headline item is subtracted, and the remainder counts items of both levels. Two
            // severity 2 items and one severity 1 item give the first severity 2 text plus " and 2
            // other License issue(s)", while a single issue leaves 0 and nothing is appended.
            otherItems -= 1;

            if (licenseOverview.LicenseOverviewDetails.Any(x => x.LicenseSeverity == 2))
            {
                licenseOverview.SummarySeverity = 2;
                licenseOverview.LicenseOverview =
                    $"{licenseOverview.LicenseOverviewDetails.First(x => x.LicenseSeverity == 2).LicenseOverview}";
                if (otherItems > 0)
                {
                    licenseOverview.LicenseOverview += $" and {otherItems} other License issue(s)";
                }
            }
            else if (licenseOverview.LicenseOverviewDetails.Any(x => x.LicenseSeverity == 1))
            {
                licenseOverview.SummarySeverity = 1;
                licenseOverview.LicenseOverview =
                    $"{licenseOverview.LicenseOverviewDetails.First(x => x.LicenseSeverity == 1).LicenseOverview}";
                if (otherItems > 0)
                {
                    licenseOverview.LicenseOverview += $" and {otherItems} other License issue(s)";
                }
            }
            else
            {
                licenseOverview.SummarySeverity = 4;
            }
        }
    }
}
