/*
 * Partial AgentService members that verify license keys and manage stored licenses. Most write
 * operations follow one order: call the remote LicensingProvider first, then write through a
 * config unit of work, call SaveChanges, and finally run OnConfigurationUpdateTrigger and a portal
 * infrastructure send. Failures usually come back as an error ServiceReturn carrying an error-code
 * exception, though a few methods rethrow instead. Several fields are shared:
 * AddSubscriptionLicense, GetNewSubscriptionLicense and StartNewSubscriptionLicenseCheck all use
 * the pending new-subscription-license fields, and the check's timer and finish time are guarded
 * by a lock.
 */
using Lannoto.Contracts.Data.Common;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Logging;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Services.Agent.Interface;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Timers;
using Lannoto.Contracts.Dto;
using CannotUseLicenseKeyReason = Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason;
using LicenseDetails = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails;
using LicenseType = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseType;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService
    {
        /// <summary>
        /// Processor of license key.
        /// </summary>
        /// <param name="licenseKey">
        /// License key.
        /// </param>
        /// <param name="failureReason">
        /// Failure reason.
        /// </param>
        /// <returns>
        /// The <see cref="ServiceReturn"/>.
        /// </returns>
        public ServiceReturn<LicenseDetails> GetLicenseDetailsForLicenseKey(string licenseKey, out CannotUseLicenseKeyReason failureReason)
        {
            // The out parameter gets a value before anything can fail, so every return path,
            // including the early error returns, hands back a definite reason.
            failureReason = CannotUseLicenseKeyReason.None;

            LicenseDetails licenseDetails = null;

            try
            {
                try
                {
                    // failureReason is passed by reference. A reason the provider writes before
                    // throwing is therefore visible to the exception filter below, and that filter
                    // decides whether the key is retried as a subscription license.
                    providerFactory.LicensingProvider.VerifyLicenseKey(licenseKey, false, null, out licenseDetails, out failureReason);
                    // Verified is nullable, so a missing verdict counts as a failure just like
                    // false does.
                    if (licenseDetails == null || licenseDetails.Verified == null || !licenseDetails.Verified.Value)
                    {
                        return Response.Map<LicenseDetails>(ServiceReturnResult.Error, new Exception("ALTERR_STUB_CANNOTVERIFYLICENSEKEY_001"));
                    }

                    // SPLA keys need one more call-home check. Exceptions from that check are
                    // caught here, so they are reported as error 440 and never reach the
                    // subscription fallback.
                    if (licenseDetails.Spla)
                    {
                        try
                        {
                            bool isDeactivated = providerFactory.LicensingProvider.IsSplaLicenseDeactivatedCallHome(licenseKey);
                            if (isDeactivated)
                            {
                                return Response.Map<LicenseDetails>(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_439"));
                            }
                        }
                        catch (Exception e)
                        {
                            return Response.Map<LicenseDetails>(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_440", e));
                        }
                    }
                }
                // new subscription license type management, when license is not existent
                // but it could still be a valid subscription license
                catch (Exception) when (failureReason == CannotUseLicenseKeyReason.licenseDoesNotExist)
                {
                    // The fallback runs only when verification threw with licenseDoesNotExist. A
                    // key that is already stored as a subscription license is rejected before the
                    // server is contacted.
                    using (var uow = providerFactory.Config.GetConfigUow(true))
                    {
                        var subscriptionLicenses = uow.Licenses.Get().Where(x => x.Type == LicenseType.Subscription);

                        // The match is ordinal and ignores case, so "ABC" and "abc" count as the
                        // same stored key.
                        if (subscriptionLicenses.Any(x => x.LicenseKey.Equals(licenseKey, StringComparison.OrdinalIgnoreCase)))
                        {
                            failureReason = CannotUseLicenseKeyReason.LicenseAlreadyInUse;
                            return Response.Map<LicenseDetails>(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_597"));
                        }
                    }

                    // The request carries only the key. The other two fields are set to 0, as in
                    // every validation call in this class.
                    try
                    {
                        // Try to validate the license as a Subscription license
                        licenseDetails = providerFactory.LicensingProvider.ValidateSubscriptionLicense(new ValidateLicenseDetails
                        {
                            HypervisorType = 0,
                            LicenseKey = licenseKey,
                            VMsBackedUp = 0
                        },
                        out failureReason);
                    }
                    catch (Exception e)
                    {
                        // The logged reason is whatever ValidateSubscriptionLicense wrote to
                        // failureReason before it threw. If it wrote nothing, the value from
                        // VerifyLicenseKey is logged.
                        logProvider.Trace(
                            MethodBase.GetCurrentMethod().Name,
                            $"Failed to validate Subscription license with failure reason {failureReason}",
                            e);

                        return Response.Map<LicenseDetails>(ServiceReturnResult.Error, new Exception("ALTERR_STUB_CANNOTVERIFYLICENSEKEY_001", e));
                    }

                    // A subscription validation that returns no verified details is rejected the
                    // same way as a failed direct verification.
                    if (licenseDetails == null || licenseDetails.Verified == null || !licenseDetails.Verified.Value)
                    {
                        return Response.Map<LicenseDetails>(ServiceReturnResult.Error, new Exception("ALTERR_STUB_CANNOTVERIFYLICENSEKEY_001"));
                    }
                }

                // Both ways in arrive here: a key verified directly (and not deactivated if it is
                // SPLA), or a key validated as a subscription license by the fallback.
                return Response.MapSuccess(licenseDetails);
            }
            catch (Exception)
            {
                // Nothing is wrapped here. Exceptions that escape the filter, such as a
                // verification failure with any other reason, reach the caller as exceptions and
                // not as a ServiceReturn.
                throw;
            }
        }

        /// <summary>
        /// Adds a subscription license.
        /// </summary>
        /// <param name="subscriptionLicenseDetails">
        /// The subscription license details containing the new license key, tech contact email and whether it's the default license.
        /// </param>
        /// <returns>
        /// The <see cref="ServiceReturn"/>.
        /// </returns>
        public ServiceReturn AddSubscriptionLicense(SubscriptionLicenseDetails subscriptionLicenseDetails, out CannotUseLicenseKeyReason failureReason)
        {
            // Checks run in order: contact email, duplicate key, single default, remote
            // validation, license type. After that the pending new-license state is cleared, the
            // license is saved, and the notifications run.
            failureReason = CannotUseLicenseKeyReason.None;
            try
            {
                // An empty or whitespace-only email is rejected while failureReason is still None.
                // A null details object throws here and is reported as 586.
                if (string.IsNullOrWhiteSpace(subscriptionLicenseDetails.TechnicalContactEmail))
                {
                    return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_584"));
                }

                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    // This query is deferred, so each Any call below runs its own enumeration
                    // inside this unit-of-work scope.
                    var licenses = uow.Licenses.Get().Where(x => x.Type == LicenseType.Subscription);
                    if (licenses.Any(x => x.LicenseKey.Equals(subscriptionLicenseDetails.LicenseKey, StringComparison.OrdinalIgnoreCase)))
                    {
                        failureReason = CannotUseLicenseKeyReason.LicenseAlreadyInUse;
                        return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_597"));
                    }

                    // A second default is refused instead of replacing the first.
                    // SetSubscriptionLicenseAsDefault is the method that moves the default flag.
                    if (subscriptionLicenseDetails.IsDefaultLicense)
                    {
                        if (licenses.Any(x => x.DefaultLicense))
                        {
                            return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_585"));
                        }
                    }
                }

                LicenseDetails licenseDetails = null;
                try
                {
                    // If validation returns null, the two property assignments below throw. The
                    // catch then reports this with the same error code as an unverified result.
                    licenseDetails = providerFactory.LicensingProvider.ValidateSubscriptionLicense(new ValidateLicenseDetails
                    {
                        HypervisorType = 0,
                        LicenseKey = subscriptionLicenseDetails.LicenseKey,
                        VMsBackedUp = 0
                    },
                    out failureReason);

                    // The technical contact and the default flag come from the caller, not the
                    // server, and are copied onto the validated details before storing.
                    licenseDetails.TechnicalContact = subscriptionLicenseDetails.TechnicalContactEmail;
                    licenseDetails.DefaultLicense = subscriptionLicenseDetails.IsDefaultLicense;
                }
                catch (Exception e)
                {
                    logProvider.Trace(
                        MethodBase.GetCurrentMethod().Name,
                        $"Failed to validate Subscription license with failure reason {failureReason}",
                        e);

                    return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_STUB_CANNOTVERIFYLICENSEKEY_001", e));
                }

                if (licenseDetails == null || licenseDetails.Verified == null || !licenseDetails.Verified.Value)
                {
                    return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_STUB_CANNOTVERIFYLICENSEKEY_001"));
                }
                else
                {
                    // A key that verifies but is not a subscription license, for example an onsite
                    // one, is reported as licenseDoesNotExist with error 596.
                    if (licenseDetails.Type != LicenseType.Subscription)
                    {
                        failureReason = CannotUseLicenseKeyReason.licenseDoesNotExist;
                        return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_596"));
                    }
                }

                try
                {
                    // If the key being added is the one the background check found, the pending
                    // notice is cleared so GetNewSubscriptionLicense stops offering it. A failure
                    // here is only traced and does not stop the add.
                    if (newSubscriptionLicenseAvailable
                        && (!string.IsNullOrEmpty(newSubscriptionLicense?.LicenseKey))
                            && licenseDetails.LicenseKey.Equals(newSubscriptionLicense.LicenseKey, StringComparison.OrdinalIgnoreCase))
                    {
                        newSubscriptionLicense = null;
                        newSubscriptionLicenseAvailable = false;
                    }
                }
                catch (Exception e)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to unset newSubscriptionLicense flags", e);
                }

                // The write uses a separate unit of work opened without the argument passed to the
                // earlier lookup.
                using (var uow = providerFactory.Config.GetConfigUow())
                {
                    uow.Licenses.Create(licenseDetails, protectTrialEndDate: true);
                    uow.SaveChanges();
                }

                // These notifications run only after the license is saved. Any earlier return
                // skips them.
                OnConfigurationUpdateTrigger();
                providerFactory.MspProvider.SafePortalSendInfrastructureAsync(false);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                // Anything not handled above, including a failure while saving, becomes error 586.
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_586", e));
            }
        }

        public ServiceReturn ResetSubscriptionLicenseUsage(string licenseKey)
        {
            try
            {
                // The server resets usage and returns the UTC time after which the next reset is
                // allowed. If this call throws, the stored license is left untouched.
                var resetLicenseUsageAllowedAfterDateUtc = providerFactory.LicensingProvider.ResetSubscriptionLicenseUsage(licenseKey);

                using (var uow = providerFactory.Config.GetConfigUow())
                {
                    // If the key is not stored, the assignment below throws and the caller
                    // receives error 595.
                    var license = uow.Licenses.Get(licenseKey);

                    license.ResetLicenseUsageAllowedAfter = resetLicenseUsageAllowedAfterDateUtc;
                    uow.Licenses.Update(license, false, false, false, protectTrialEndDate: true);
                    uow.SaveChanges();
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_595", e));
            }
        }

        /// <summary>
        /// Processor of license removal.
        /// </summary>
        /// <param name="licenseKey">
        /// License key.
        /// </param>
        /// <returns>
        /// The <see cref="ServiceReturn"/>.
        /// </returns>
        public ServiceReturn RemoveLicense(string licenseKey)
        {
            try
            {
                using (var uow = providerFactory.Config.GetConfigUow())
                {
                    var license = uow.Licenses.Get(licenseKey);
                    // An unknown key, an unsupported license type and any unexpected exception all
                    // return 582, so the caller cannot tell these cases apart by code.
                    if (license == null)
                    {
                        return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_582"));
                    }

                    switch (license.Type)
                    {
                        case LicenseType.Onsite:
                            // For an onsite license, each host bound to the key has its VMs'
                            // license reference cleared and its own license removed, and only then
                            // is the license record deleted.
                            var hosts = uow.Hosts.GetByLicenseKey(licenseKey);

                            foreach (var host in hosts)
                            {
                                uow.VirtualMachines.UpdateLicenseKeyIdByHostId(host.ID, null);
                                uow.Hosts.DeleteLicense(host.ID);
                            }

                            uow.Licenses.Delete(licenseKey);
                            break;
                        case LicenseType.Subscription:
                            // Deassign the VMs from the license we are removing
                            uow.VirtualMachines.UpdateLicenseKeyIdByLicenseKey(licenseKey, null);

                            // Starts as None so the log message and the identityError test still
                            // have a value when validation throws before assigning a reason.
                            var connectivityFailureReason = CannotUseLicenseKeyReason.None;
                            {
                                try
                                {
                                    // The returned details are discarded. The call only confirms
                                    // that the server still knows the key before the local delete.
                                    providerFactory.LicensingProvider.ValidateSubscriptionLicense(
                                        new ValidateLicenseDetails
                                        {
                                            LicenseKey = licenseKey,
                                            HypervisorType = 0,
                                            VMsBackedUp = 0,
                                        },
                                        out connectivityFailureReason);

                                    // If the remote license check is successful, lets remove it locally too
                                    uow.Licenses.Delete(licenseKey);
                                }
                                catch (LicenseDoesNotExistException)
                                {
                                    // This happens when the instance was removed from the portal
                                    // It is essentially a successful deletion
                                    uow.Licenses.Delete(licenseKey);
                                }
                                catch (Exception e)
                                {
                                    // The message names the key and the provider's reason to help
                                    // trace failed removals.
                                    logProvider.Trace(
                                        MethodBase.GetCurrentMethod().Name,
                                        $"Failed to unassign VMs from subscription license {licenseKey} during the remove license operation. The indicated failure reason is {connectivityFailureReason}",
                                        e);

                                    // Only identityError leads to a soft delete through the
                                    // Deleted flag. Every other reason returns error 601 before
                                    // SaveChanges and the notifications.
                                    if (connectivityFailureReason == CannotUseLicenseKeyReason.identityError)
                                    {
                                        // If the server failure was an identity error,
                                        // we can't check with the server for the validity of the license.
                                        // We assume that the remote instance was removed using the Portal,
                                        // we'll simulate a deletion using the deleted flag.

                                        license.Deleted = true;
                                        uow.Licenses.Update(license, false, false, false, protectTrialEndDate: true);
                                    }
                                    else
                                    {
                                        return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_601"));
                                    }
                                }
                            }

                            break;
                        default:
                            return Response.Map(
                                ServiceReturnResult.Error,
                                new Exception("ALTERR_AGENTSERVICE_582"));
                    }

                    // One SaveChanges commits whatever the chosen branch changed: the hard delete,
                    // the soft delete, and the VM or host unassignments.
                    uow.SaveChanges();
                }

                OnConfigurationUpdateTrigger();
                providerFactory.MspProvider.SafePortalSendInfrastructureAsync(false);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_582", e));
            }
        }

        /// <summary>
        /// Updates the provided subscription license to be the default one, and
        /// sets all the other subscription licenses to be non-default.
        /// </summary>
        /// <param name="licenseKey">
        /// Subscription license key.
        /// </param>
        public ServiceReturn SetSubscriptionLicenseAsDefault(string licenseKey)
        {
            try
            {
                using (var uow = providerFactory.Config.GetConfigUow())
                {
                    // The list is materialized so that the flag changes below apply to the same
                    // objects that are later passed to Update.
                    var subscriptionLicenses = uow.Licenses.Get().Where(x => x.Type == LicenseType.Subscription).ToList();

                    var currentDefaultSubLicenses = subscriptionLicenses.Where(x => x.DefaultLicense).ToList();
                    // Every current default is cleared first, so after the save exactly one
                    // subscription license is the default.
                    currentDefaultSubLicenses.ForEach(y => y.DefaultLicense = false);

                    // Single throws if no stored subscription key matches, or if more than one
                    // matches ignoring case. The catch then returns 582 and SaveChanges is never
                    // called.
                    var selectedSubLicense = subscriptionLicenses.Single(x => x.LicenseKey.Equals(licenseKey, StringComparison.InvariantCultureIgnoreCase));
                    selectedSubLicense.DefaultLicense = true;

                    // If the chosen license was already the default, it appears in both sequences
                    // and is updated twice. Its final flag is still true.
                    var modifiedLicenses = new[] { selectedSubLicense }.Concat(currentDefaultSubLicenses);

                    foreach (var license in modifiedLicenses)
                    {
                        // Unlike the other updates in this class, these pass true as the first
                        // flag.
                        uow.Licenses.Update(license, true, false, false, protectTrialEndDate: true);
                    }

                    uow.SaveChanges();
                }

                OnConfigurationUpdateTrigger();
                providerFactory.MspProvider.SafePortalSendInfrastructureAsync(false);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_582", e));
            }
        }

        public ServiceReturn<bool> ToggleAutoRenew(string licenseKey)
        {
            try
            {
                // The server does the toggle and returns the new state. The local record only
                // mirrors that state.
                var autoRenewStatus = providerFactory.LicensingProvider.ToggleAutoRenew(licenseKey);

                using (var uow = providerFactory.Config.GetConfigUow())
                {
                    var license = uow.Licenses.Get(licenseKey);

                    license.AutoRenewOn = autoRenewStatus;
                    uow.Licenses.Update(license, false, false, false, protectTrialEndDate: true);
                    uow.SaveChanges();
                }

                // Success returns the new state, so true means auto-renew is now on.
                return Response.Map(autoRenewStatus, ServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                // On error the value is false, which does not mean auto-renew is off. Callers must
                // check the result code.
                return Response.Map(false, ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_582", e));
            }
        }

        public ServiceReturn<NewSubscriptionLicenseDetailsBrief> GetNewSubscriptionLicense()
        {
            try
            {
                // Takes a snapshot of the two fields set by the background check and cleared by
                // AddSubscriptionLicense. LicenseDetails is null while nothing has been found.
                var newSubscriptionLicenseDetails =
                    new NewSubscriptionLicenseDetailsBrief
                    {
                        NewSubscriptionLicenseAvailable = newSubscriptionLicenseAvailable,
                        LicenseDetails = newSubscriptionLicense
                    };

                return Response.MapSuccess(newSubscriptionLicenseDetails);
            }
            catch (Exception)
            {
                // Rethrows unchanged, so any failure reaches the caller as an exception.
                throw;
            }
        }

        public ServiceReturn StartNewSubscriptionLicenseCheck()
        {
            try
            {
                // Once a new license has been found, no check is started or extended until that
                // notice is cleared.
                if (newSubscriptionLicenseAvailable)
                {
                    return Response.Map(ServiceReturnResult.Success);
                }

                // The lock makes the running test and the start-or-extend step a single unit for
                // concurrent callers.
                lock (newSubscriptionLicenseCheckLocker)
                {
                    if (!newSubscriptionLicenseCheckRunning)
                    {
                        // A new check drops any earlier result, then sets a 240-minute window. For
                        // example, a call at 10:00 UTC sets the finish to 14:00 UTC.
                        newSubscriptionLicense = null;
                        newSubscriptionLicenseCheckFinishTime = DateTime.UtcNow.AddMinutes(240);
                        newSubscriptionLicenseCheckTimer.Start();
                        logProvider.Trace(
                            MethodBase.GetCurrentMethod().Name,
                            $"Started new subscription license check. The check will continue until {newSubscriptionLicenseCheckFinishTime.ToString("F")}");
                    }
                    else
                    {
                        // A call while the check is running only moves the finish time. A call at
                        // 11:30 UTC moves a 14:00 finish to 15:30, and the timer is not started
                        // again.
                        newSubscriptionLicenseCheckFinishTime = DateTime.UtcNow.AddMinutes(240);
                        logProvider.Trace(
                            MethodBase.GetCurrentMethod().Name,
                            $"The new subscription license check was already started. The check will continue until {newSubscriptionLicenseCheckFinishTime.ToString("F")}");
                    }
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception)
            {
                // Rethrows unchanged, like the other read-style methods here.
                throw;
            }
        }

        public ServiceReturn<LicensingUrls> GetLicensingUrls()
        {
            try
            {
                List<LicenseDetails> subscriptionLicenses;

                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    // ToList loads the licenses before the unit of work is disposed, so the
                    // provider below gets an in-memory list.
                    subscriptionLicenses = uow.Licenses.Get().Where(x => x.Type == LicenseType.Subscription).ToList();
                }

                // The URLs are built from both the stored subscription licenses and the customer
                // entity type reported by the provider.
                var customerEntityType = providerFactory.LicensingProvider.GetCustomerEntityType();

                return Response.MapSuccess(providerFactory.LicensingProvider.GetLicensingUrls(subscriptionLicenses, customerEntityType));
            }
            catch (Exception)
            {
                // Failures in the database read or in either provider call reach the caller as
                // exceptions.
                throw;
            }
        }
    }
}
