/*
 * Forwards licensing and SMA requests from the user interface to the agent service and turns each
 * reply into a SimpleResponse. Each public method calls proxy.OpenConnection with the session's
 * agent connection details and makes its agent calls inside the callback, always passing the
 * session token. The callback writes its reply into a local declared before the connection, and
 * the method reads that local only after OpenConnection returns. A Success result becomes
 * MapSuccess carrying JSON, a bool string or the text "True". Any other result, and any caught
 * exception, becomes MapFail with that method's own error code, and exceptions are traced first.
 * The two private helpers build the starting SmaStatusDetails records that GetSmaStatus then
 * adjusts.
 */
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.Support;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService
    {
        /// <summary>
        /// Makes two agent calls in order: first the renewal message redisplay timestamp, then the
        /// expired-SMA brief. The second call runs only if the first succeeds. The brief is
        /// returned as JSON, and every failure path reports code 437.
        /// </summary>
        public SimpleResponse GetExpiredSmaLicense()
        {
            try
            {
                // By default we return a non broken license response.
                var result = new SmaCheckBrief
                {
                    AllValid = true,
                    DaysUntilExpired = -1
                };

                Lazy<string> checkSmaRenewalAfter = null;
                // Declared as a typed null so the connection callback can assign it and the code
                // after OpenConnection can read it.
                var smaRenewalResult = null as ServiceReturn<DateTime?>;

                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        smaRenewalResult = serviceProxy.GetSmaRenewalMessageRedisplayTimestamp(Session.Instance.SessionToken);
                    });

                // A failed timestamp lookup stops the method here, so the expired-license query
                // never runs and the default brief is not returned either.
                if (smaRenewalResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_437", ServiceReturnResult.OperationFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                if (!string.IsNullOrEmpty(checkSmaRenewalAfter?.Value) &&
                    DateTime.Parse(checkSmaRenewalAfter.Value) > DateTime.UtcNow)
                {
                    return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(result));
                }

                // The trace is written only on the path that goes on to query the agent for
                // expired licenses.
                logProvider.Trace("GetExpiredSmaLicense", "Called");

                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        // Replaces the default brief with the agent's own object, so its AllValid
                        // and DaysUntilExpired are what get serialized.
                        result = serviceProxy.GetExpiredSmaLicense(Session.Instance.SessionToken);
                    });

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                // The method name from reflection labels the trace entry; the null-conditional
                // keeps a null MethodBase from throwing inside the catch block.
                logProvider.Trace(MethodBase.GetCurrentMethod()?.Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_437", ServiceReturnResult.OperationFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Produces a JSON array of SmaStatusDetails. When GetHosts succeeds there is one entry per
        /// host id. Otherwise there is a single entry with a null HostId, built from the overload
        /// of GetSmaRemainingDays that takes no host. All these calls share one agent connection.
        /// </summary>
        public SimpleResponse GetSmaStatus()
        {
            List<SmaStatusDetails> smaStatusDetailsOverall = null;

            try
            {
                // Created inside the try so the callback can add to it, and it is serialized only
                // after every entry has been built.
                smaStatusDetailsOverall = new List<SmaStatusDetails>();

                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        var hostsResult =
                            serviceProxy.GetHosts(Session.Instance.SessionToken);
                        // The result of the hosts call picks the path: per-host entries on
                        // success, otherwise a single entry that is not tied to any host.
                        if (hostsResult.ReturnResult == ServiceReturnResult.Success)
                        {
                            // If the hosts call succeeds with no hosts, the loop adds nothing and
                            // the response is an empty JSON array.
                            foreach (var hostId in hostsResult.ReturnData.Select(x => x.Id).ToList())
                            {
                                // Each entry starts as active with 30 days. DaysLeft is always
                                // overwritten below, so the default of 30 never reaches the
                                // output.
                                var smaStatusDetails = GenerateValidSmaStatusDetails(hostId);

                                var subResult = serviceProxy.GetSmaRemainingDays(Session.Instance.SessionToken, hostId);
                                if (subResult.ReturnResult != ServiceReturnResult.Success)
                                {
                                    smaStatusDetails = GenerateInvalidSmaStatusDetails("empty");
                                }

                                // DaysLeft takes the remaining-days figure the agent reported for
                                // this host.
                                smaStatusDetails.DaysLeft = subResult.ReturnData;
                                // Zero or fewer days switches the entry to inactive. For example,
                                // 0 gives Active false and DaysLeft 0, while 12 leaves Active true
                                // and DaysLeft 12.
                                if (subResult.ReturnData <= 0)
                                {
                                    smaStatusDetails.Active = false;
                                }

                                smaStatusDetailsOverall.Add(smaStatusDetails);
                            }
                        }
                        else
                        {
                            // Fallback entry used when hosts cannot be listed; HostId stays null
                            // because the remaining-days query below is not per host.
                            var smaStatusDetails = GenerateValidSmaStatusDetails(null);

                            var subResult = serviceProxy.GetSmaRemainingDays(Session.Instance.SessionToken);
                            if (subResult.ReturnResult != ServiceReturnResult.Success)
                            {
                                smaStatusDetails = GenerateInvalidSmaStatusDetails("empty");
                            }

                            smaStatusDetails.DaysLeft = subResult.ReturnData;
                            if (subResult.ReturnData <= 0)
                            {
                                // The same rule as the per-host path applies: a non-positive day
                                // count marks the single entry inactive.
                                smaStatusDetails.Active = false;
                            }

                            smaStatusDetailsOverall.Add(smaStatusDetails);
                        }
                    });

                // Serialization happens after OpenConnection returns, once the callback has filled
                // the list.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(smaStatusDetailsOverall));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod()?.Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_437", ServiceReturnResult.OperationFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Asks the agent to remove the given license key. Success returns the text "True". Failure
        /// returns code 516 with its localized message.
        /// </summary>
        public SimpleResponse RemoveLicense(string licenseKey)
        {
            try
            {
                ServiceReturn result = null;

                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        result = serviceProxy.RemoveLicense(Session.Instance.SessionToken, licenseKey);
                    });

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapSuccess(true.ToString());
                }

                // The user-facing text is looked up in the UiExceptions resources under the same
                // key as the error code, so the code and its message stay paired.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_516", ServiceReturnResult.OperationFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_516"));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod()?.Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_516", ServiceReturnResult.OperationFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_516"));
            }
        }

        /// <summary>
        /// Resets usage on a subscription license through the agent. It returns "True" on success
        /// and code 525 with its resource message otherwise.
        /// </summary>
        public SimpleResponse ResetSubscriptionLicenseUsage(string licenseKey)
        {
            try
            {
                ServiceReturn result = null;

                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        result = serviceProxy.ResetSubscriptionLicenseUsage(Session.Instance.SessionToken, licenseKey);
                    });

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapSuccess(true.ToString());
                }

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_525", ServiceReturnResult.OperationFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_525"));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod()?.Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_525", ServiceReturnResult.OperationFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_525"));
            }
        }

        /// <summary>
        /// Fetches licensing URLs from the agent. On failure or exception it returns code 518.
        /// </summary>
        public SimpleResponse GetLicensingUrls()
        {
            try
            {
                ServiceReturn<Contracts.Data.Licensing.LicensingUrls> result = null;

                proxy.OpenConnection(
                   Session.Instance.AgentServiceConnectionDetails,
                   serviceProxy =>
                    {
                        result = serviceProxy.GetLicensingUrls(Session.Instance.SessionToken);
                    });

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    // LicenseMapper converts the contract object before serialization, so the UI
                    // receives the mapped shape and not the agent contract type.
                    return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(LicenseMapper.Map(result.ReturnData)));
                }

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_518", ServiceReturnResult.OperationFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_518"));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod()?.Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_518", ServiceReturnResult.OperationFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_518"));
            }
        }

        /// <summary>
        /// Makes the given subscription license the default through the agent. It returns "True" on
        /// success and code 524 otherwise.
        /// </summary>
        public SimpleResponse SetSubscriptionLicenseAsDefault(string licenseKey)
        {
            try
            {
                ServiceReturn result = null;

                proxy.OpenConnection(
                   Session.Instance.AgentServiceConnectionDetails,
                   serviceProxy =>
                   {
                       result = serviceProxy.SetSubscriptionLicenseAsDefault(Session.Instance.SessionToken, licenseKey);
                   });

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapSuccess(true.ToString());
                }

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_524", ServiceReturnResult.OperationFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_524"));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod()?.Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_524", ServiceReturnResult.OperationFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_524"));
            }
        }

        /// <summary>
        /// Flips auto-renew for a license. The response carries the agent's returned bool and not a
        /// fixed success flag.
        /// </summary>
        public SimpleResponse ToggleAutoRenew(string licenseKey)
        {
            try
            {
                ServiceReturn<bool> result = null;

                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        result = serviceProxy.ToggleAutoRenew(Session.Instance.SessionToken, licenseKey);
                    });

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    // The bool is lowercased to "true" or "false", which differs from the
                    // capitalized "True" that the other methods here return.
                    return ResponseMapper.MapSuccess(result.ReturnData.ToString().ToLower());
                }

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_521", ServiceReturnResult.OperationFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_521"));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod()?.Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_521", ServiceReturnResult.OperationFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_521"));
            }
        }

        /// <summary>
        /// Takes the virtual machine list and host list from the brief and sends both, with the
        /// key, in a single agent call. Failures return code 530.
        /// </summary>
        public SimpleResponse AssignLicenseKeyToVirtualMachines(Contracts.Data.Licensing.AssignLicenseKeyToVirtualMachinesBrief assignLicenseKeyToVirtualMachinesBrief, string licenseKey)
        {
            try
            {
                ServiceReturn result = null;

                proxy.OpenConnection(
                   Session.Instance.AgentServiceConnectionDetails,
                   serviceProxy =>
                    {
                        result = serviceProxy.AssignLicenseKeyToVirtualMachines(Session.Instance.SessionToken, assignLicenseKeyToVirtualMachinesBrief.VirtualMachinesForAssign, assignLicenseKeyToVirtualMachinesBrief.HostsForAssign, licenseKey);
                    });

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    // The whole ServiceReturn object is serialized, so the UI gets its result
                    // fields and not just a flag.
                    return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(result));
                }

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_530", ServiceReturnResult.OperationFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_530"));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod()?.Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_530", ServiceReturnResult.OperationFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_530"));
            }
        }

        /// <summary>
        /// Unassigns the key from the given virtual machine and host details in a single agent
        /// call. It returns "True" on success.
        /// </summary>
        public SimpleResponse UnassignLicenseKeyFromVirtualMachines(Contracts.Data.Licensing.VirtualMachineDetailsForLicenseAssignment virtualMachineDetails, Contracts.Data.Licensing.HostDetailsForLicenseAssignment hostDetails, string licenseKey)
        {
            try
            {
                ServiceReturn result = null;

                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        result = serviceProxy.UnassignLicenseKeyFromVirtualMachines(Session.Instance.SessionToken, virtualMachineDetails, hostDetails, licenseKey);
                    });

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapSuccess(true.ToString());
                }

                // Unlike the other methods, this failure path passes on the agent's actual
                // ReturnResult and also gives MapFail the log provider, method name and raw
                // result. The catch path below still reports OperationFailed.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_531", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_531"), logProvider, MethodBase.GetCurrentMethod()?.Name, result);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod()?.Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_531", ServiceReturnResult.OperationFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_531"));
            }
        }

        /// <summary>
        /// Clears the default flag on a subscription license through the agent. It returns "True"
        /// on success and code 528 otherwise.
        /// </summary>
        public SimpleResponse RemoveSubscriptionLicenseAsDefault(string licenseKey)
        {
            try
            {
                ServiceReturn result = null;

                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        result = serviceProxy.RemoveSubscriptionLicenseAsDefault(Session.Instance.SessionToken, licenseKey);
                    });

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapSuccess(true.ToString());
                }

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_528", ServiceReturnResult.OperationFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_528"));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod()?.Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_528", ServiceReturnResult.OperationFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_528"));
            }
        }

        /// <summary>
        /// Builds an active entry with an empty LicenseId and a fixed renewal link. GetSmaStatus
        /// calls it with a host id or null and then overwrites DaysLeft.
        /// </summary>
        private SmaStatusDetails GenerateValidSmaStatusDetails(string hostId = null, int daysLeft = 30)
        {
            return new SmaStatusDetails
            {
                HostId = hostId,
                LicenseId = string.Empty,
                Active = true,
                DaysLeft = daysLeft,
                RenewalUrl = "https://www.backupvendor.example/compare"
            };
        }

        /// <summary>
        /// Builds an inactive entry with DaysLeft -1 by default. GetSmaStatus uses it when the
        /// remaining-days call fails, and its DaysLeft is then overwritten from the agent's reply.
        /// </summary>
        private SmaStatusDetails GenerateInvalidSmaStatusDetails(string hostId = null, int daysLeft = -1)
        {
            return new SmaStatusDetails
            {
                HostId = hostId,
                LicenseId = string.Empty,
                Active = false,
                DaysLeft = daysLeft,
                RenewalUrl = "https://www.backupvendor.example/compare"
            };
        }
    }
}
