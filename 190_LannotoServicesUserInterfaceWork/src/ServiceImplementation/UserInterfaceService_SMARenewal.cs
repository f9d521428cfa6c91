/*
 * Checks license and SMA status and keeps the agent's SMA-related globals current. GetLicenses and
 * InitialConfigSmaRenewalCheck fetch license details from the agent and map them to DTOs; the
 * latter turns them into status entries with the private CheckLicenceStatus overload and reports
 * whether any entry has days left. The parameterless CheckLicenceStatus reads the
 * CheckForSMARenewalsAfter and SMADetails globals and rewrites the renewal-after global.
 * CheckLicenceStatusLannoto stamps the time of the last SMA check into SMADetails. Global reads
 * use the current session token, and global writes use the admin token.
 */
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Constants;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    partial class UserInterfaceService
    {

        /// <summary>
        /// Returns the agent's licenses as DTOs. licenseDetails is null when the agent returned no
        /// data or the action never assigned it.
        /// </summary>
        public ServiceReturn GetLicenses(out List<LicenseDetailsBrief> licenseDetails)
        {
            Lannoto.Contracts.Data.Services.ServiceReturn result = null;
            Lannoto.Contracts.Data.Services.ServiceReturn<List<Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails>> licenseDetailsServReturn = null;

            Action<IAgentService> action = (serviceProxy) =>
            {
                licenseDetailsServReturn = serviceProxy.GetLicenses(Session.Instance.SessionToken, false);
            };

            serviceConnector.Call(out result, action);

            licenseDetails = licenseDetailsServReturn?.ReturnData?.Select(l => LicenseMapper.MapLicenseDetails(l))?.ToList();
            return result;
        }

        /// <summary>
        /// Runs the renewal check, but the reply is always Succeeded and carries no data, whatever
        /// the check computes.
        /// </summary>
        public ServiceReturn<string> InitialConfigurationSmaCheck()
        {
            var result = InitialConfigSmaRenewalCheck();
            return new ServiceReturn<string>(ServiceReturn.Succeeded());
        }
        #region Renewal Checks
        /// <summary>
        /// Fetches licenses, builds status entries, and reports true when at least one entry has
        /// zero or more days left.
        /// </summary>
        private ServiceReturn<bool> InitialConfigSmaRenewalCheck()
        {
            Lannoto.Contracts.Data.Services.ServiceReturn result = null;
            List<LicenseDetailsBrief> licenseDetails = new List<LicenseDetailsBrief>();
            Action<IAgentService> action = (serviceProxy) =>
            {
                Lannoto.Contracts.Data.Services.ServiceReturn<List<Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails>> licenseDetailsServReturn = null;

                licenseDetailsServReturn = serviceProxy.GetLicenses(Session.Instance.SessionToken, false);
                // If the agent returns no data, licenseDetails becomes null and replaces the empty
                // list set above. The private CheckLicenceStatus needs a non-null list.
                licenseDetails = licenseDetailsServReturn?.ReturnData?.Select(l => LicenseMapper.MapLicenseDetails(l))?.ToList();
            };

            serviceConnector.Call(out result, action);

            var licensesStatusDetails = CheckLicenceStatus(licenseDetails);
            // Example: entries with DaysLeft -3 and 0 give true. Only negative entries, such as
            // the single -1 entry for no licenses, give false.
            var validLicense = licensesStatusDetails.Any(x => x.DaysLeft >= 0);

            return new ServiceReturn<bool>(ServiceReturn.Succeeded())
            {
                ReturnData = validLicense
            };
        }

        /// <summary>
        /// Decides when the next SMA renewal check is due and writes that to the
        /// CheckForSMARenewalsAfter global.
        /// </summary>
        public void CheckLicenceStatus()
        {
            Lannoto.Contracts.Data.Services.ServiceReturn result = null;
            Global checkSmaRenewalAfter = new Global();

            Action<IAgentService> action = (serviceProxy) =>
            {
                var smaRenewalResult = serviceProxy.ConfigGetGlobal(Session.Instance.SessionToken, Globals.CheckForSMARenewalsAfter, out checkSmaRenewalAfter);
                PlatformNotification platformNotification = null;
                Global smaData = null;
                result = serviceProxy.ConfigGetPlatformNotification(Session.Instance.SessionToken, ref platformNotification);

                // The SMADetails path runs only when the platform notification loads and is either
                // absent or has a revision below 186. Otherwise the else branch below applies.
                if(result.ReturnResult == Contracts.Data.Services.ServiceReturnResult.SUCCEEDED &&
                    (platformNotification == null || platformNotification.Revision < 186))
                {
                    smaRenewalResult = serviceProxy.ConfigGetGlobal(Session.Instance.SessionToken, Resources.Strings.Globals.SMADetails, out smaData);

                    DateTime? nextIndexDateTime = null;
                    bool valid = false;
                    if (smaRenewalResult.ReturnResult == Contracts.Data.Services.ServiceReturnResult.SUCCEEDED && smaData != null)
                    {
                        var smaDetails = SMAStoreMapper.MapSMAStorageToJson(smaData?.Value);
                        if (smaDetails != null && smaDetails.AllValid && smaDetails.DaysUntilExpired.HasValue && smaDetails.LastSmaCheckUtcTicks.HasValue)
                        {
                            // Next due date = last SMA check time (UTC ticks) plus
                            // DaysUntilExpired days. It counts as valid only if all SMAs were
                            // valid and that date has not yet passed. Example: a check 3 days ago
                            // with 10 days left gives a date 7 days ahead, so valid.
                            nextIndexDateTime = new DateTime(smaDetails.LastSmaCheckUtcTicks.Value, DateTimeKind.Utc).AddDays(smaDetails.DaysUntilExpired.Value);
                            if (nextIndexDateTime.Value >= DateTime.UtcNow)
                            {
                                valid = true;
                            }
                        }
                    }
                    else
                    {
                        // A failed read or a missing SMADetails global is recorded with
                        // ErrorManager and leaves valid false.
                        ErrorManager.AddError(ErrorType.ERROR, MethodBase.GetCurrentMethod().Name, "Smadetails Global not present.");
                    }


                    // The renewal-after global is rewritten only when its current value parses as
                    // a Boolean.
                    if (checkSmaRenewalAfter != null && Boolean.TryParse(checkSmaRenewalAfter.Value, out bool dbSMACheck))
                    {
                        Global dbSMAGlobal = null;
                        if (valid)
                        {
                            // On a client platform whose SMADetails mark all licenses as
                            // subscriptions, the next check is due in 1 day even when valid.
                            if (PlatformSupport.IsClient && Lannoto.Contracts.Mappers.SmaTmcSettingsStoreMapper.MapJsonToSmaTmcSettingsStore(smaData?.Value) is Contracts.Data.SmaTmcSettingsStore smaTmcSettingsStore && smaTmcSettingsStore.AllLicensesSubscription == true)
                            {
                                //For Client agents that have subscription licenses we need to check SMA more often, the AS Reminder can then take a decision to activate the SMA (OSP), the remainincriteria will also be applied.
                                dbSMAGlobal = new Global() { Key = Resources.Strings.Globals.CheckForSMARenewalsAfter, Value = DateTime.UtcNow.AddDays(1).ToString() };
                            }
                            else
                            {
                                // Otherwise the computed due date is used while it is still ahead,
                                // with 10 days from now as the fallback.
                                dbSMAGlobal = new Global() { Key = Resources.Strings.Globals.CheckForSMARenewalsAfter, Value = (nextIndexDateTime.HasValue && nextIndexDateTime.Value >= DateTime.UtcNow ? nextIndexDateTime.Value : DateTime.UtcNow.AddDays(10)).ToString() };
                            }
                        }
                        else
                        {
                            // An invalid or unknown SMA state brings the next check forward to 1
                            // day from now.
                            dbSMAGlobal = new Global() { Key = Resources.Strings.Globals.CheckForSMARenewalsAfter, Value = DateTime.UtcNow.AddDays(1).ToString() };
                        }
                        // Written with the admin token, not the session token used for the reads.
                        serviceProxy.ConfigSetGlobalValue(Contracts.Data.Services.SessionToken.AdminToken, dbSMAGlobal, out bool globalSaved);
                    }
                 }
                else
                {
                    // On this path the global is rewritten only when it parses as true. smaData is
                    // never loaded here, so it reaches the mapper as null.
                    if (checkSmaRenewalAfter != null && Boolean.TryParse(checkSmaRenewalAfter.Value, out bool dbSMACheck))
                    {
                        if (dbSMACheck)
                        {
                            Global dbSMAGlobal = null;

                            if (PlatformSupport.IsClient && Lannoto.Contracts.Mappers.SmaTmcSettingsStoreMapper.MapJsonToSmaTmcSettingsStore(smaData?.Value) is Contracts.Data.SmaTmcSettingsStore smaTmcSettingsStore && smaTmcSettingsStore.AllLicensesSubscription == true)
                            {
                                //For Client agents that have subscription licenses we need to check SMA more often, the AS Reminder can then take a decision to activate the SMA (OSP), the remainincriteria will also be applied.
                                dbSMAGlobal = new Global() { Key = Resources.Strings.Globals.CheckForSMARenewalsAfter, Value = DateTime.UtcNow.AddDays(1).ToString() };
                            }
                            else
                            {
                                // The default next check on this path is 10 days from now.
                                dbSMAGlobal = new Global() { Key = Resources.Strings.Globals.CheckForSMARenewalsAfter, Value = DateTime.UtcNow.AddDays(10).ToString() };
                            }

                            serviceProxy.ConfigSetGlobalValue(Contracts.Data.Services.SessionToken.AdminToken, dbSMAGlobal, out bool globalSaved);
                        }
                    }
                }
            };
            serviceConnector.Call(out result, action);
        }

        /// <summary>
        /// Records the current UTC time as the moment of the last SMA check in the SMADetails
        /// global.
        /// </summary>
        public void CheckLicenceStatusLannoto(int? daysNextIndexingDate)
        {
            Lannoto.Contracts.Data.Services.ServiceReturn result = null;
            Global checkSmaRenewalAfter = new Global();

            Action<IAgentService> action = (serviceProxy) =>
            {
                var smaRenewalResult = serviceProxy.ConfigGetGlobal(Session.Instance.SessionToken, Globals.CheckForSMARenewalsAfter, out checkSmaRenewalAfter);
                PlatformNotification platformNotification = null;
                result = serviceProxy.ConfigGetPlatformNotification(Session.Instance.SessionToken, ref platformNotification);

                    // SMADetails is updated only when the renewal-after global came back non-null.
                    if (checkSmaRenewalAfter != null)
                    {
                        var smaRenewalLannotoResult = serviceProxy.ConfigGetGlobal(Session.Instance.SessionToken, Resources.Strings.Globals.SMADetails, out Global smaDataLannoto);
                        // The stored JSON is mapped, its LastSmaCheckUtcTicks is set to the
                        // current UTC ticks, and the whole object is written back with the admin
                        // token.
                        var smaDetailsLannoto = SMAStoreMapper.MapSMAStorageToJson(smaDataLannoto?.Value);
                        smaDetailsLannoto.LastSmaCheckUtcTicks = DateTime.UtcNow.Ticks;
                        Global dbSMAGlobalLannoto = new Global() { Key = Resources.Strings.Globals.SMADetails, Value = smaDetailsLannoto.ToJson(false) };
                        serviceProxy.ConfigSetGlobalValue(Contracts.Data.Services.SessionToken.AdminToken, dbSMAGlobalLannoto, out bool globalSaved);
                    }
            };
            serviceConnector.Call(out result, action);
        }

        /// <summary>
        /// Turns each license into one status entry. Subscription and SPLA volume licenses count as
        /// valid, trial volume licenses as valid with a trial flag, and all others as invalid.
        /// </summary>
        private List<LicenseStatusDetails> CheckLicenceStatus(List<LicenseDetailsBrief> licenseDetails)
        {
            var details = new List<LicenseStatusDetails>();
            var isTrial = false;
            if (licenseDetails.Any())
            {
                foreach (var license in licenseDetails)
                {
                    int daysLeft = 0;
                    if (license.Type == (Contracts.Data.Licensing.LicenseType)Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseType.SUBSCRIPTION)
                    {
                        // Subscription days come from SubscriptionSmaExpiryDate, which must have a
                        // value. Casting TotalDays to int truncates toward zero, so 2.9 days gives
                        // 2 and -0.5 gives 0.
                        daysLeft = (int)(license.SubscriptionSmaExpiryDate - DateTime.Now).Value.TotalDays;
                    }
                    else if (license.Type == (Contracts.Data.Licensing.LicenseType)Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseType.VOLUME)
                    {
                        daysLeft = (int)(license.ExpiryDate - DateTime.Now).TotalDays;
                    }
                    if ((license.Type == (Contracts.Data.Licensing.LicenseType)Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseType.SUBSCRIPTION)
                            // Subscription License.
                            || (license.Type == (Contracts.Data.Licensing.LicenseType)Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseType.VOLUME
                                && (license.Spla || license.Spla2)))
                    {
                        details.Add(GenerateValidSmaStatusDetails(license.LicenseKey, daysLeft));
                    }
                    else if (license.Type == (Contracts.Data.Licensing.LicenseType)Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseType.VOLUME
                            && license.Edition == (Contracts.Data.Licensing.LicenseKeyEdition)Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition.TRIAL)
                    {
                        // Trial and all other non-subscription, non-SPLA licenses take their days
                        // from ExpiryDate, whatever their type.
                        details.Add(GenerateValidSmaStatusDetails(license.LicenseKey, (int)(((LicenseDetailsBrief)license).ExpiryDate - DateTime.Now).TotalDays));
                        isTrial = true;
                    }
                    else
                    {
                        details.Add(GenerateInvalidSmaStatusDetails(license.LicenseKey, (int)(((LicenseDetailsBrief)license).ExpiryDate - DateTime.Now).TotalDays));
                    }

                }
            }
            else
            {
                // With no licenses, a single inactive entry with -1 days is returned, which
                // InitialConfigSmaRenewalCheck reads as no valid license.
                details.Add(new LicenseStatusDetails
                {
                    Active = false,
                    DaysLeft = -1,
                    RenewalUrl = string.Empty,
                    RenewalMessageVisible = false,
                    RenewalMessageToolTip = "No License found on agent."
                });
            }

            // If any trial was seen, one extra entry is added: valid with the days until the first
            // trial's HCI end date when one has it, otherwise invalid with -1.
            if (isTrial)
            {
                var isHciLicense = licenseDetails.FirstOrDefault(x => x.Edition == (Contracts.Data.Licensing.LicenseKeyEdition)Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition.TRIAL && x.HciTrialEndDate != null);
                if (isHciLicense != null)
                {
                    var daysLeft = (int)(isHciLicense.HciTrialEndDate.Value - DateTime.Now).TotalDays;

                    details.Add(GenerateValidSmaStatusDetails(null, daysLeft));
                } else {
                    details.Add(GenerateInvalidSmaStatusDetails(null, -1));
                }
            }
            return details;
        }

        #endregion
    }
}
