/*
 * Handles the licensing requests of the user interface service by forwarding each one to the agent
 * service and translating the agent's reply into a SimpleResponse. Each method opens a proxy
 * connection with the session's agent connection details and passes the session token. The
 * delegate given to OpenConnection stores the agent's ServiceReturn, and often its
 * CannotUseLicenseKeyReason, in captured locals. The method checks these only after the call
 * returns. On success the data is returned as JSON or as a bool string. A failure becomes a
 * page-alert error with a fixed code for each method, while exceptions are traced and mapped to
 * the same code.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Lannoto.Common.Error;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Logging;
using Lannoto.Contracts.Data.Services;
using Lannoto.Store.Contracts;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Base.Utilities;
using Newtonsoft.Json;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using WelleRix.Contracts.Dto;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Common.Tracing;
using Lannoto.Constants;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
	public partial class UserInterfaceService
	{

		/// <inheritdoc />
		public SimpleResponse GetLicenseDetailsForHost(HostBrief hostBrief)
		{
			// Never reports failure: a non-success result, null details or any exception all
			// produce a success response that carries the serialized LicenseMapper.MapNull()
			// brief.
			try
			{
				ServiceReturn<LicenseDetails> result = null;
				// These defaults only matter until the delegate overwrites them. Inside it,
				// licenseDetails becomes result.ReturnData and may turn out null.
				LicenseDetails licenseDetails = new LicenseDetails();
				CannotUseLicenseKeyReason cannotUseLicenseKeyReason = CannotUseLicenseKeyReason.None;
				// The locals are read right after OpenConnection, so the delegate must have run by
				// then. If it has not, result is still null, the ReturnResult check throws, and
				// the catch returns the MapNull brief.
				proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy)
				{
					// ReturnDataOut carries the reason the host cannot use its key alongside the
					// details. The cast to IAgentLicensing throws if the proxy lacks that
					// interface, which also ends in the catch.
					result = ((IAgentLicensing)serviceProxy).GetLicenseDetailsForHost(Session.Instance.SessionToken, hostBrief.Id);
					licenseDetails = result.ReturnData;
					cannotUseLicenseKeyReason = result.ReturnDataOut;
					return;
				});
				LicenseDetailsBrief licenseDetailsBrief;
				// Both checks are needed, since a successful call with null details still falls
				// back to the empty brief.
				if (result.ReturnResult == ServiceReturnResult.Success && licenseDetails != null)
				{
					licenseDetailsBrief = LicenseMapper.Map(licenseDetails, cannotUseLicenseKeyReason);
				}
				else
				{
					licenseDetailsBrief = LicenseMapper.MapNull();
				}
				return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(licenseDetailsBrief));
			}
			catch (Exception ex)
			{
				// GetCurrentMethod().Name records this method's name with the exception in the
				// trace.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
				LicenseDetailsBrief licenseDetailsBrief = LicenseMapper.MapNull();
				return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(licenseDetailsBrief));
			}
		}

		/// <inheritdoc />
		public SimpleResponse GetLicensesAssignments()
		{
			// The list is created before the call, so when the agent returns no entries the
			// response is the JSON for an empty array.
			List<LicenseAssignmentsBrief> ret = new List<LicenseAssignmentsBrief>();
			try
			{
				ServiceReturn<List<Lannoto.Contracts.Data.Licensing.LicenseAssignments>> result = null;
				proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy)
				{
					result = ((IAgentLicensing)serviceProxy).GetLicensesAssignments(Session.Instance.SessionToken);
					return;
				});
				// Each agent assignment record is mapped one-to-one into a brief, keeping the
				// agent's order.
				if (result.ReturnResult == ServiceReturnResult.Success && result.ReturnData != null)
				{
					foreach (var licenseAssignments in result.ReturnData)
					{
						ret.Add(LicenseMapper.Map(licenseAssignments));
					}
					return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(ret));
				}
				// A failed result and null data share error code 523 with the exception path. Here
				// no log provider, method name or result is handed to MapFail.
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_523", ServiceReturnResult.Failed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_523"), null, null, null);
			}
			catch (Exception ex)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_523", ServiceReturnResult.Failed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_523"), null, null, null);
			}
		}

		/// <inheritdoc />
		public SimpleResponse GetLicenses()
		{
			List<LicenseDetailsBrief> ret = new List<LicenseDetailsBrief>();
			try
			{
				ServiceReturn<List<LicenseDetails>> result = null;
				proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy)
				{
					result = ((IAgentLicensing)serviceProxy).GetLicenses(Session.Instance.SessionToken, false);
					return;
				});
				if (result.ReturnResult == ServiceReturnResult.Success && result.ReturnData != null)
				{
					foreach (var licenseDetails in result.ReturnData)
					{
						// Entries in the full license list carry no per-key reason, so every brief
						// is mapped with CannotUseLicenseKeyReason.None.
						ret.Add(LicenseMapper.Map(licenseDetails, CannotUseLicenseKeyReason.None));
					}
					return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(ret));
				}
				// A failed result or null data gives error code 522, the same as an exception.
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_522", ServiceReturnResult.Failed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_522"), null, null, null);
			}
			catch (Exception ex)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_522", ServiceReturnResult.Failed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_522"), null, null, null);
			}
		}

		/// <inheritdoc />
		public SimpleResponse StartNewSubscriptionLicenseCheck()
		{
			try
			{
				ServiceReturn result = null;
				proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy)
				{
					result = ((IAgentLicensing)serviceProxy).StartNewSubscriptionLicenseCheck(Session.Instance.SessionToken);
					return;
				});
				// Only whether the agent accepted the check is reported, as the string from
				// true.ToString(); the result carries no data.
				if (result.ReturnResult == ServiceReturnResult.Success)
				{
					bool ret = true;
					return ResponseMapper.MapSuccess(ret.ToString());
				}
				// Any non-success ReturnResult is reported as Failed with code 526 rather than
				// passing on the agent's value.
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_526", ServiceReturnResult.Failed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_526"), null, null, null);
			}
			catch (Exception ex)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_526", ServiceReturnResult.Failed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_526"), null, null, null);
			}
		}

		/// <inheritdoc />
		public SimpleResponse AssignLicenseKeyToHost(HostBrief hostBrief, string signedLicenseKey)
		{
			try
			{
				ServiceReturn<string> result = null;
				// The reason stays None unless the agent sets ReturnDataOut, and it is only read
				// when the assignment did not succeed.
				CannotUseLicenseKeyReason cannotUseLicenseKeyReason = CannotUseLicenseKeyReason.None;
				proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy)
				{
					result = ((IAgentLicensing)serviceProxy).AssignLicenseKeyToHost(Session.Instance.SessionToken, hostBrief.Id, signedLicenseKey);
					cannotUseLicenseKeyReason = result.ReturnDataOut;
					return;
				});
				if (result.ReturnResult == ServiceReturnResult.Success)
				{
					// After a successful assignment, any recorded issue for the host is looked up
					// and handled as an Agent issue with the OperationAssessed flag. If Seek
					// returns null, nothing is handled and success is still returned.
					Lannoto.Vmb.SharedContracts.Data.Config.HostBase hostBase = HostIssue.Seek(hostBrief.Id, (ILogProvider)logProvider);
					if (hostBase != null)
					{
						HostIssue.Handle(hostBase, HostIssueType.Agent, (ILogProvider)logProvider, HostIssueFlag.OperationAssessed);
					}
					bool ret = true;
					return ResponseMapper.MapSuccess(ret.ToString());
				}
				// The agent's reason picks the message: its enum name is appended to
				// str_CannotUseLicenseKey_ and looked up in UiStrings, so each non-None reason
				// needs a matching resource.
				if (cannotUseLicenseKeyReason != CannotUseLicenseKeyReason.None)
				{
					// Unlike the catch path, this passes on the agent's own ReturnResult together
					// with logProvider, the method name and the result.
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_301", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiStrings), "str_CannotUseLicenseKey_" + Enum.GetName(typeof(CannotUseLicenseKeyReason), cannotUseLicenseKeyReason)), logProvider, MethodBase.GetCurrentMethod().Name, result);
				}
				// Without a reason, the generic 301 message from UiExceptions is used.
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_301", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_301"), logProvider, MethodBase.GetCurrentMethod().Name, result);
			}
			catch (Exception ex)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_301", ServiceReturnResult.Failed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_301"), null, null, null);
			}
		}

		/// <inheritdoc />
		public SimpleResponse GetLicenseDetailsForLicenseKey(string licenseKey)
		{
			try
			{
				ServiceReturn<LicenseDetails> result = null;
				CannotUseLicenseKeyReason cannotUseLicenseKeyReason = CannotUseLicenseKeyReason.None;
				proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy)
				{
					result = ((IAgentLicensing)serviceProxy).GetLicenseDetailsForLicenseKey(Session.Instance.SessionToken, licenseKey);
					cannotUseLicenseKeyReason = result.ReturnDataOut;
					return;
				});
				// The raw LicenseDetails is serialized without LicenseMapper and without a null
				// check, so success with null data yields the JSON literal null.
				if (result.ReturnResult == ServiceReturnResult.Success)
				{
					return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(result.ReturnData));
				}
				if (cannotUseLicenseKeyReason != CannotUseLicenseKeyReason.None)
				{
					// Same reason-to-resource lookup as for key assignment, but null is passed in
					// place of the agent result.
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_529", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiStrings), "str_CannotUseLicenseKey_" + Enum.GetName(typeof(CannotUseLicenseKeyReason), cannotUseLicenseKeyReason)), logProvider, MethodBase.GetCurrentMethod().Name, null);
				}
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_529", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_529"), logProvider, MethodBase.GetCurrentMethod().Name, null);
			}
			catch (Exception ex)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_529", ServiceReturnResult.Failed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_529"), null, null, null);
			}
		}

		/// <inheritdoc />
		public SimpleResponse AddPerpetualLicense(string signedLicenseKey)
		{
			try
			{
				// The agent returns a LicenseDetailsBrief, but only ReturnResult and ReturnDataOut
				// are used below.
				ServiceReturn<LicenseDetailsBrief> result = null;
				CannotUseLicenseKeyReason cannotUseLicenseKeyReason = CannotUseLicenseKeyReason.None;
				proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy)
				{
					result = ((IAgentLicensing)serviceProxy).AddPerpetualLicense(Session.Instance.SessionToken, signedLicenseKey);
					cannotUseLicenseKeyReason = result.ReturnDataOut;
					return;
				});
				// Success reports only true. The added license's details are not forwarded, so a
				// caller needing them must ask for them separately.
				if (result.ReturnResult == ServiceReturnResult.Success)
				{
					bool ret = true;
					return ResponseMapper.MapSuccess(ret.ToString());
				}
				if (cannotUseLicenseKeyReason != CannotUseLicenseKeyReason.None)
				{
					// A known reason selects the str_CannotUseLicenseKey_ message under code 527,
					// keeping the agent's ReturnResult.
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_527", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiStrings), "str_CannotUseLicenseKey_" + Enum.GetName(typeof(CannotUseLicenseKeyReason), cannotUseLicenseKeyReason)), logProvider, MethodBase.GetCurrentMethod().Name, result);
				}
				// Without a reason, the generic 527 message is used.
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_527", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_527"), logProvider, MethodBase.GetCurrentMethod().Name, result);
			}
			catch (Exception ex)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
				// Exceptions lose the agent's ReturnResult and are reported as Failed with no log
				// details passed to MapFail.
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_527", ServiceReturnResult.Failed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_527"), null, null, null);
			}
		}

	}
}
