/*
 * Forwards user-interface requests about proxy settings, storage shrinking and virtual machine
 * replication to the agent service and turns each outcome into a SimpleResponse. Each method first
 * maps the incoming brief DTOs to contract identifiers, then opens a connection with the session's
 * agent connection details and passes the session token on the call. The remote result is captured
 * in a local variable by the callback given to OpenConnection and checked after the connection
 * call returns. An empty success, or a fixed failure key per method, is returned, and exceptions
 * are logged and converted to that same key rather than rethrown.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Newtonsoft.Json;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
	public partial class UserInterfaceService
	{

		public SimpleResponse SaveProxySettings(Lannoto.Contracts.Data.Config.ProxyData proxyData)
		{
			try
			{
				// A null argument fails before any connection is opened; the same failure key
				// covers validation, remote failure and exceptions, so callers cannot tell them
				// apart.
				if (proxyData == null)
				{
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_494");
				}

				// Only the Custom option needs an address; other options pass with an empty Ip. A
				// value such as "  " counts as missing because whitespace-only strings are
				// rejected.
				if (proxyData.Options == Contracts.Data.Config.ProxyOptions.Custom && string.IsNullOrWhiteSpace(proxyData.Ip))
				{
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_494");
				}

				// Starts as null so that, if the callback never assigns it, the check below still
				// treats the call as failed.
				Contracts.Data.Services.ServiceReturn serviceReturn = null;

				// The lambda runs against the opened service proxy and writes its result into the
				// captured local, which is only read after OpenConnection returns.
				this.proxy.OpenConnection(Helpers.Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
				{
					serviceReturn = serviceProxy.SaveProxySettings(Helpers.Session.Instance.SessionToken, proxyData);
				});

				// A missing result and any result other than Successful both collapse into the
				// same failure response.
				if (serviceReturn == null || serviceReturn.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Successful)
				{
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_494");
				}

				return ResponseMapper.MapSuccess(string.Empty);
			}
			catch (Exception ex)
			{
				// The method name is taken by reflection for the log entry; the exception is
				// swallowed and reported as a failure response instead.
				logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_494");
			}
		}

		public SimpleResponse StartRdfShrink(string backupLocationId, bool isPrimary)
		{
			try
			{
				Contracts.Data.Services.ServiceReturn serviceReturn = null;

				this.proxy.OpenConnection(Helpers.Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
				{
					// Only the backup location id and the session token are sent to the agent.
					serviceReturn = serviceProxy.StartRdfShrink(Helpers.Session.Instance.SessionToken, backupLocationId);
				});

				if (serviceReturn == null || serviceReturn.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Successful)
				{
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_445");
				}

				return ResponseMapper.MapSuccess(string.Empty);
			}
			catch (Exception ex)
			{
				logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_445");
			}
		}

		public SimpleResponse SetupReplication(EnableReplicationBrief replication)
		{

			try
			{
				Contracts.Data.Services.ServiceReturn schedulesResult = null;

				// Each UI machine entry becomes exactly one host identifier in the same order; a
				// null VirtualMachineIdentifier list throws inside the try and ends as the failure
				// response.
				var vmIdentifier = new List<VirtualMachineHostDei>();

				foreach (var vm in replication.VirtualMachineIdentifier)
					vmIdentifier.Add(VirtualMachineMapper.ToVirtualMachineHostDei(vm));

				this.proxy.OpenConnection(Helpers.Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
				{
					// CdpFrequency is cast by its numeric value into the shared CDP enum, so the
					// two enums must keep matching values.
					schedulesResult = serviceProxy.SetupReplication(Session.Instance.SessionToken, vmIdentifier, replication.ReplicationPoolId,
						ReplicationMapper.ToReplicationTargetHostSummary(replication), (Lannoto.Vmb.SharedContracts.Data.Cdp.CdpMaxFrequency)replication.CdpFrequency, replication.BackupSettingsReplicationTargetHostId);
				});

				if (schedulesResult == null || schedulesResult.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Successful)
				{
					return ResponseMapper.MapFail("ALTERR_UI_REPLICATION_001");
				}

				return ResponseMapper.MapSuccess(string.Empty);
			}
			catch (Exception ex)
			{
				logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
				return ResponseMapper.MapFail("ALTERR_UI_REPLICATION_001");
			}

		}

		public SimpleResponse DisableReplication(DisableReplicationBrief replicationInfo)
		{

			try
			{
				Contracts.Data.Services.ServiceReturn schedulesResult = null;

				var vmIdentifier = new List<VirtualMachineDei>();

				foreach (var vm in replicationInfo.Vms)
					vmIdentifier.Add(VirtualMachineMapper.ToVirtualMachineDei(vm));

				this.proxy.OpenConnection(Helpers.Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
				{
					// The flag is true only when the option is Disable; every other option value
					// sends false.
					schedulesResult = serviceProxy.DisableReplication(Session.Instance.SessionToken, vmIdentifier,
						replicationInfo.DisableReplicationCdpOption == Contracts.Data.Replication.DisableReplicationCdpOption.Disable);
				});

				if (schedulesResult == null || schedulesResult.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Successful)
				{
					return ResponseMapper.MapFail("ALTERR_UI_REPLICATION_002");
				}

				return ResponseMapper.MapSuccess(string.Empty);
			}
			catch (Exception ex)
			{
				logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
				return ResponseMapper.MapFail("ALTERR_UI_REPLICATION_002");
			}
		}

		public SimpleResponse PauseReplication(List<VirtualMachineBrief> vms)
		{
			try
			{
				Contracts.Data.Services.ServiceReturn schedulesResult = null;

				var vmIdentifier = new List<VirtualMachineDei>();

				foreach (var vm in vms)
					vmIdentifier.Add(VirtualMachineMapper.ToVirtualMachineDei(vm));

				this.proxy.OpenConnection(Helpers.Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
				{
					// Pausing and continuing share one remote call; true here pauses, while
					// ContinueReplication sends false.
					schedulesResult = serviceProxy.PauseReplication(Session.Instance.SessionToken, vmIdentifier, true);
				});

				if (schedulesResult == null || schedulesResult.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Successful)
				{
					return ResponseMapper.MapFail("ALTERR_UI_REPLICATION_003");
				}

				return ResponseMapper.MapSuccess(string.Empty);
			}
			catch (Exception ex)
			{
				logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
				return ResponseMapper.MapFail("ALTERR_UI_REPLICATION_003");
			}
		}

		public SimpleResponse ContinueReplication(List<VirtualMachineBrief> vms)
		{
			try
			{
				Contracts.Data.Services.ServiceReturn schedulesResult = null;

				var vmIdentifier = new List<VirtualMachineDei>();

				foreach (var vm in vms)
					vmIdentifier.Add(VirtualMachineMapper.ToVirtualMachineDei(vm));

				this.proxy.OpenConnection(Helpers.Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
				{
					// Same remote call as PauseReplication, with false to resume replication for
					// the listed machines.
					schedulesResult = serviceProxy.PauseReplication(Session.Instance.SessionToken, vmIdentifier, false);
				});

				if (schedulesResult == null || schedulesResult.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Successful)
				{
					return ResponseMapper.MapFail("ALTERR_UI_REPLICATION_004");
				}

				return ResponseMapper.MapSuccess(string.Empty);
			}
			catch (Exception ex)
			{
				logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
				return ResponseMapper.MapFail("ALTERR_UI_REPLICATION_004");
			}
		}

		public SimpleResponse GetBootStatusFromReplicationServer(List<VirtualMachineBrief> vms)
		{
			try
			{
				Contracts.Data.Services.ServiceReturn schedulesResult = null;

				// Boot status queries use host identifiers, like SetupReplication, rather than the
				// plain identifiers used for disable, pause and continue.
				var vmIdentifier = new List<VirtualMachineHostDei>();

				foreach (var vm in vms)
					vmIdentifier.Add(VirtualMachineMapper.ToVirtualMachineHostDei(vm));

				this.proxy.OpenConnection(Helpers.Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
				{
					schedulesResult = serviceProxy.GetReplicationVmsBootStatus(Session.Instance.SessionToken, vmIdentifier);
				});

				// Success is returned once the remote call completes without an exception, and the
				// response carries an empty payload.
				return ResponseMapper.MapSuccess(string.Empty);
			}
			catch (Exception ex)
			{
				logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
				return ResponseMapper.MapFail("ALTERR_UI_REPLICATION_004");
			}
		}

	}
}
