/*
 * Forwards snapshot-request bookkeeping to a remote agent service. Each public method opens a
 * connection through the proxy helper, using the connection manager's default connection details.
 * Inside a callback it calls the proxy operation of the same name and captures the ServiceReturn
 * that comes back. A result other than Success, or any exception raised inside the try, is traced
 * through the log provider and surfaced as a plain Exception whose message is a fixed error code,
 * sometimes followed by "|^|" and a volume or request id. No state is kept between calls beyond
 * the three injected collaborators, and every call uses the FileCopy timeout type with null and
 * false for the helper's remaining arguments.
 */
using System;
using System.Reflection;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.VSS.Repo;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.VSS.Cache;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Providers.Vss.Cache
{
	/// <summary>
	/// Implements IVssHandler purely by remote calls: it stores no snapshot data itself, and each
	/// method's result comes from one call to the agent service.
	/// </summary>
	public class CoordinatedVssHandler : IVssHandler
	{
		/// <summary>
		/// Used by every method to open a connection and supply the proxy that the method's
		/// callback invokes.
		/// </summary>
		private readonly IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper;
		/// <summary>
		/// Source of the connection details for each call; it is asked again on every call rather
		/// than cached in a field.
		/// </summary>
		private readonly IConnectionManager connectionManager;
		/// <summary>
		/// Receives a trace for every non-Success result and every caught exception, before the
		/// coded exception is thrown.
		/// </summary>
		private readonly ILogProvider logProvider;

		/// <summary>
		/// All three dependencies are required, and a null argument fails construction with
		/// ArgumentNullException naming the parameter, so the methods never need to null-check the
		/// fields.
		/// </summary>
		public CoordinatedVssHandler(IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper, IConnectionManager connectionManager, ILogProvider logProvider)
		{
			if (agentCustomAuthProxyHelper == null)
			{
				throw new ArgumentNullException("agentCustomAuthProxyHelper");
			}

			if (connectionManager == null)
			{
				throw new ArgumentNullException("connectionManager");
			}

			if (logProvider == null)
			{
				throw new ArgumentNullException("logProvider");
			}

			this.agentCustomAuthProxyHelper = agentCustomAuthProxyHelper;
			this.connectionManager = connectionManager;
			this.logProvider = logProvider;
		}

		/// <summary>
		/// Asks the service whether a snapshot request with this id exists and returns its boolean
		/// answer; a failed call throws with code 015 rather than returning false.
		/// </summary>
		public bool SnapshotRequestExists(string snapshotRequestId)
		{
			// Assigned only inside the callback. If the delegate never runs, it stays null,
			// reading ReturnResult below throws, and the catch turns that into the coded
			// exception.
			ServiceReturn<bool> returnObj = null;

			try
			{
				// The anonymous delegate captures returnObj, so the value written inside the
				// connection scope can be read here after OpenConnection returns.
				agentCustomAuthProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), delegate(IAgentCustomAuthService proxy)
				{
					returnObj = proxy.SnapshotRequestExists(snapshotRequestId);
				}, null, ServiceTimeoutType.FileCopy, false);

				// Only Success counts; any other ReturnResult is traced with its value and turned
				// into the coded exception, and ReturnData is not read.
				if (returnObj.ReturnResult != ServiceReturnResult.Success)
				{
					logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Call returned with result: {0}", returnObj.ReturnResult));
					// This exception is thrown inside the try, so the catch below also takes it.
					// The caller gets an outer exception with the same code whose InnerException
					// is this one, and the failure is traced twice.
					throw new Exception("ALTERR_COORDINATEDVSSHANDLER_015");
				}

				// ReturnData is returned only after the Success check, so a non-Success reply
				// never hands data to the caller.
				return returnObj.ReturnData;
			}
			catch (Exception e)
			{
				// Connection setup, the remote call and the result check all land here, so callers
				// see the same exception type and code for each and must inspect InnerException to
				// tell them apart.
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
				throw new Exception("ALTERR_COORDINATEDVSSHANDLER_015", e);
			}
		}

		/// <summary>
		/// Fetches one snapshot request by id and returns ReturnData as received, so what an
		/// unknown id yields is decided by the service; failures report code 001.
		/// </summary>
		public SnapshotRequest GetSnapshotRequest(string snapshotRequestId)
		{
			ServiceReturn<SnapshotRequest> returnObj = null;

			try
			{
				agentCustomAuthProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), delegate(IAgentCustomAuthService proxy)
				{
					returnObj = proxy.GetSnapshotRequest(snapshotRequestId);
				}, null, ServiceTimeoutType.FileCopy, false);

				if (returnObj.ReturnResult != ServiceReturnResult.Success)
				{
					logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Call returned with result: {0}", returnObj.ReturnResult));
					throw new Exception("ALTERR_COORDINATEDVSSHANDLER_001");
				}

				return returnObj.ReturnData;
			}
			catch (Exception e)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
				throw new Exception("ALTERR_COORDINATEDVSSHANDLER_001", e);
			}
		}

		/// <summary>
		/// Lists the snapshot requests the service holds for one host, with failures reporting code
		/// 022.
		/// </summary>
		public List<SnapshotRequest> GetSnapshotRequests(string hostId)
		{
			ServiceReturn<List<SnapshotRequest>> returnObj = null;

			try
			{
				agentCustomAuthProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), delegate(IAgentCustomAuthService proxy)
				{
					returnObj = proxy.GetSnapshotRequests(hostId);
				}, null, ServiceTimeoutType.FileCopy, false);

				if (returnObj.ReturnResult != ServiceReturnResult.Success)
				{
					logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Call returned with result: {0}", returnObj.ReturnResult));
					throw new Exception("ALTERR_COORDINATEDVSSHANDLER_022");
				}

				return returnObj.ReturnData;
			}
			catch (Exception e)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
				throw new Exception("ALTERR_COORDINATEDVSSHANDLER_022", e);
			}
		}

		/// <summary>
		/// Looks up an existing crash-consistent snapshot request, passing the cluster, host, job,
		/// volumes, cutoff time and CBT flag through unchanged; the matching rules live in the
		/// service, and failures report code 002.
		/// </summary>
		public SnapshotRequest GetMatchingCrashConsistentSnapshotRequest(string clusterId, string hostId, string jobId, List<string> volumes, DateTime snapshotNewerThan, bool cbtEnabled)
		{
			ServiceReturn<SnapshotRequest> returnObj = null;

			try
			{
				agentCustomAuthProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), delegate(IAgentCustomAuthService proxy)
				{
					returnObj = proxy.GetMatchingCrashConsistentSnapshotRequest(clusterId, hostId, jobId, volumes, snapshotNewerThan, cbtEnabled);
				}, null, ServiceTimeoutType.FileCopy, false);

				if (returnObj.ReturnResult != ServiceReturnResult.Success)
				{
					logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Call returned with result: {0}", returnObj.ReturnResult));
					throw new Exception("ALTERR_COORDINATEDVSSHANDLER_002");
				}

				return returnObj.ReturnData;
			}
			catch (Exception e)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
				throw new Exception("ALTERR_COORDINATEDVSSHANDLER_002", e);
			}
		}

		/// <summary>
		/// Same lookup as the crash-consistent one but also sends the virtual machine list, with
		/// failures reporting code 003.
		/// </summary>
		public SnapshotRequest GetMatchingAppConsistentSnapshotRequest(string clusterId, string hostId, string jobId, List<VirtualMachineBase> virtualMachines, List<string> volumes, DateTime snapshotNewerThan, bool cbtEnabled)
		{
			ServiceReturn<SnapshotRequest> returnObj = null;

			try
			{
				agentCustomAuthProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), delegate(IAgentCustomAuthService proxy)
				{
					returnObj = proxy.GetMatchingAppConsistentSnapshotRequest(clusterId, hostId, jobId, virtualMachines, volumes, snapshotNewerThan, cbtEnabled);
				}, null, ServiceTimeoutType.FileCopy, false);

				if (returnObj.ReturnResult != ServiceReturnResult.Success)
				{
					logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Call returned with result: {0}", returnObj.ReturnResult));
					throw new Exception("ALTERR_COORDINATEDVSSHANDLER_003");
				}

				return returnObj.ReturnData;
			}
			catch (Exception e)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
				throw new Exception("ALTERR_COORDINATEDVSSHANDLER_003", e);
			}
		}

		/// <summary>
		/// Looks up the earlier snapshot request for one volume relative to latestSnapshotTime. The
		/// volume is appended after the "|^|" separator, so volume "C:\" gives the message
		/// "ALTERR_COORDINATEDVSSHANDLER_004|^|C:\".
		/// </summary>
		public SnapshotRequest GetPreviousSnapshotRequest(string clusterId, string hostId, string volume, DateTime latestSnapshotTime)
		{
			ServiceReturn<SnapshotRequest> returnObj = null;

			try
			{
				agentCustomAuthProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), delegate(IAgentCustomAuthService proxy)
				{
					returnObj = proxy.GetPreviousSnapshotRequest(clusterId, hostId, volume, latestSnapshotTime);
				}, null, ServiceTimeoutType.FileCopy, false);

				if (returnObj.ReturnResult != ServiceReturnResult.Success)
				{
					logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Call returned with result: {0}", returnObj.ReturnResult));
					throw new Exception("ALTERR_COORDINATEDVSSHANDLER_004|^|" + volume);
				}

				return returnObj.ReturnData;
			}
			catch (Exception e)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
				throw new Exception("ALTERR_COORDINATEDVSSHANDLER_004|^|" + volume, e);
			}
		}

		/// <summary>
		/// Sends a poll for one request and returns nothing, since only the ServiceReturn status is
		/// checked. The request id is appended to code 005 so the failing request can be identified
		/// from the message.
		/// </summary>
		public void PollSnapshotRequest(string snapshotRequestId)
		{
			ServiceReturn returnObj = null;

			try
			{
				agentCustomAuthProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), delegate(IAgentCustomAuthService proxy)
				{
					returnObj = proxy.PollSnapshotRequest(snapshotRequestId);
				}, null, ServiceTimeoutType.FileCopy, false);

				if (returnObj.ReturnResult != ServiceReturnResult.Success)
				{
					logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Call returned with result: {0}", returnObj.ReturnResult));
					// The id is appended both here and in the catch, so it appears in the inner
					// and the outer exception messages alike.
					throw new Exception("ALTERR_COORDINATEDVSSHANDLER_005|^|" + snapshotRequestId);
				}
			}
			catch (Exception e)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
				throw new Exception("ALTERR_COORDINATEDVSSHANDLER_005|^|" + snapshotRequestId, e);
			}
		}

		/// <summary>
		/// Batch form of PollSnapshotRequest: one remote call covers the whole list, and a failure
		/// reports code 006 without naming which id failed.
		/// </summary>
		public void PollSnapshotRequests(List<string> snapshotRequestIds)
		{
			ServiceReturn returnObj = null;

			try
			{
				agentCustomAuthProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), delegate(IAgentCustomAuthService proxy)
				{
					returnObj = proxy.PollSnapshotRequests(snapshotRequestIds);
				}, null, ServiceTimeoutType.FileCopy, false);

				if (returnObj.ReturnResult != ServiceReturnResult.Success)
				{
					logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Call returned with result: {0}", returnObj.ReturnResult));
					throw new Exception("ALTERR_COORDINATEDVSSHANDLER_006");
				}
			}
			catch (Exception e)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
				throw new Exception("ALTERR_COORDINATEDVSSHANDLER_006", e);
			}
		}

		/// <summary>
		/// Deletes one request by id, with the id appended to code 007 after "|^|" on failure.
		/// </summary>
		public void DeleteSnapshotRequest(string snapshotRequestId)
		{
			ServiceReturn returnObj = null;

			try
			{
				agentCustomAuthProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), delegate(IAgentCustomAuthService proxy)
				{
					returnObj = proxy.DeleteSnapshotRequest(snapshotRequestId);
				}, null, ServiceTimeoutType.FileCopy, false);

				if (returnObj.ReturnResult != ServiceReturnResult.Success)
				{
					logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Call returned with result: {0}", returnObj.ReturnResult));
					throw new Exception("ALTERR_COORDINATEDVSSHANDLER_007|^|" + snapshotRequestId);
				}
			}
			catch (Exception e)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
				throw new Exception("ALTERR_COORDINATEDVSSHANDLER_007|^|" + snapshotRequestId, e);
			}
		}

		/// <summary>
		/// Deletes a list of requests in one remote call; a failure reports code 008 and no id.
		/// </summary>
		public void DeleteSnapshotRequests(List<string> snapshotRequestIds)
		{
			ServiceReturn returnObj = null;

			try
			{
				agentCustomAuthProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), delegate(IAgentCustomAuthService proxy)
				{
					returnObj = proxy.DeleteSnapshotRequests(snapshotRequestIds);
				}, null, ServiceTimeoutType.FileCopy, false);

				if (returnObj.ReturnResult != ServiceReturnResult.Success)
				{
					logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Call returned with result: {0}", returnObj.ReturnResult));
					throw new Exception("ALTERR_COORDINATEDVSSHANDLER_008");
				}
			}
			catch (Exception e)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
				throw new Exception("ALTERR_COORDINATEDVSSHANDLER_008", e);
			}
		}

		/// <summary>
		/// Returns the requests the service considers unused for the given hosts, passing both
		/// staleness thresholds through as given. Unlike the other methods, it reads the connection
		/// details first and skips the remote call when there are none.
		/// </summary>
		public List<SnapshotRequest> GetUnusedSnapshotRequests(List<string> hostIds, int snapshotStaleHours, int snapshotStaleSnapshotNotTakenMinutes)
		{
			try
			{
				IServiceConnectionDetails connectionDetails = connectionManager.GetDefaultConnectionDetails();

				// No host connections defined
				if (connectionDetails == null)
				{
					// With no default connection there is nothing to query, so an empty list comes
					// back instead of an error, and the caller cannot tell this apart from a
					// service that found nothing.
					return new List<SnapshotRequest>();
				}

				ServiceReturn<List<SnapshotRequest>> returnObj = null;

				// The details already fetched are reused, so the null check above applies to the
				// same value the call uses.
				agentCustomAuthProxyHelper.OpenConnection(connectionDetails, delegate(IAgentCustomAuthService proxy)
				{
					returnObj = proxy.GetUnusedSnapshotRequests(hostIds, snapshotStaleHours, snapshotStaleSnapshotNotTakenMinutes);
				}, null, ServiceTimeoutType.FileCopy, false);

				if (returnObj.ReturnResult != ServiceReturnResult.Success)
				{
					logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Call returned with result: {0}", returnObj.ReturnResult));
					throw new Exception("ALTERR_COORDINATEDVSSHANDLER_009");
				}

				return returnObj.ReturnData;
			}
			catch (Exception e)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
				throw new Exception("ALTERR_COORDINATEDVSSHANDLER_009", e);
			}
		}

		/// <summary>
		/// Sends the snapshot request id and job id to the service's AddJobInterest operation;
		/// failure reports code 010.
		/// </summary>
		public void AddJobInterest(string snapshotRequestId, string jobId)
		{
			ServiceReturn returnObj = null;

			try
			{
				agentCustomAuthProxyHelper.OpenConnection(
					connectionManager.GetDefaultConnectionDetails(),
					delegate(IAgentCustomAuthService proxy)
					{
						returnObj = proxy.AddJobInterest(snapshotRequestId, jobId);
					},
					null,
					ServiceTimeoutType.FileCopy,
					false);

				if (returnObj.ReturnResult != ServiceReturnResult.Success)
				{
					logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Call returned with result: {0}", returnObj.ReturnResult));
					throw new Exception("ALTERR_COORDINATEDVSSHANDLER_010");
				}
			}
			catch (Exception e)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
				throw new Exception("ALTERR_COORDINATEDVSSHANDLER_010", e);
			}
		}

		/// <summary>
		/// Sends only the job id, so the service decides which interests are removed; failure
		/// reports code 011.
		/// </summary>
		public void RemoveJobInterest(string jobId)
		{
			ServiceReturn returnObj = null;

			try
			{
				agentCustomAuthProxyHelper.OpenConnection(
					connectionManager.GetDefaultConnectionDetails(),
					delegate(IAgentCustomAuthService proxy)
					{
						returnObj = proxy.RemoveJobInterest(jobId);
					},
					null,
					ServiceTimeoutType.FileCopy,
					false);

				if (returnObj.ReturnResult != ServiceReturnResult.Success)
				{
					logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Call returned with result: {0}", returnObj.ReturnResult));
					throw new Exception("ALTERR_COORDINATEDVSSHANDLER_011");
				}
			}
			catch (Exception e)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
				throw new Exception("ALTERR_COORDINATEDVSSHANDLER_011", e);
			}
		}

		/// <summary>
		/// Host-list variant of RemoveJobInterest, made as one remote call for all hosts; failure
		/// reports code 012.
		/// </summary>
		public void RemoveJobInterestForHosts(List<string> hostIds)
		{
			try
			{
				ServiceReturn returnObj = null;

				agentCustomAuthProxyHelper.OpenConnection(
					connectionManager.GetDefaultConnectionDetails(),
					delegate(IAgentCustomAuthService proxy)
					{
						returnObj = proxy.RemoveJobInterestForHosts(hostIds);
					},
					null,
					ServiceTimeoutType.FileCopy,
					false);

				if (returnObj.ReturnResult != ServiceReturnResult.Success)
				{
					logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Call returned with result: {0}", returnObj.ReturnResult));
					throw new Exception("ALTERR_COORDINATEDVSSHANDLER_012");
				}
			}
			catch (Exception e)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
				throw new Exception("ALTERR_COORDINATEDVSSHANDLER_012", e);
			}
		}

		/// <summary>
		/// Passes the hosts and the threshold in minutes to the service, which decides what counts
		/// as stale; failures report code 016.
		/// </summary>
		public void RemoveStaleJobInterestForHosts(List<string> hostIds, int snapshotStaleJobMinutes)
		{
			ServiceReturn returnObj = null;

			try
			{
				agentCustomAuthProxyHelper.OpenConnection(
					connectionManager.GetDefaultConnectionDetails(),
					delegate (IAgentCustomAuthService proxy)
					{
						returnObj = proxy.RemoveStaleJobInterestForHosts(hostIds, snapshotStaleJobMinutes);
					},
					null,
					ServiceTimeoutType.FileCopy,
					false);

				if (returnObj.ReturnResult != ServiceReturnResult.Success)
				{
					logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Call returned with result: {0}", returnObj.ReturnResult));
					throw new Exception("ALTERR_COORDINATEDVSSHANDLER_016");
				}
			}
			catch (Exception e)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
				throw new Exception("ALTERR_COORDINATEDVSSHANDLER_016");
			}
		}

		/// <summary>
		/// Takes no arguments, so the whole scope of this cleanup is decided by the service;
		/// failures report code 017.
		/// </summary>
		public void RemoveStaleJobInterestWithInvalidSnapshotReferences()
		{
			ServiceReturn returnObj = null;

			try
			{
				agentCustomAuthProxyHelper.OpenConnection(
					connectionManager.GetDefaultConnectionDetails(),
					delegate (IAgentCustomAuthService proxy)
					{
						returnObj = proxy.RemoveStaleJobInterestWithInvalidSnapshotReferences();
					},
					null,
					ServiceTimeoutType.FileCopy,
					false);

				if (returnObj.ReturnResult != ServiceReturnResult.Success)
				{
					logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Call returned with result: {0}", returnObj.ReturnResult));
					throw new Exception("ALTERR_COORDINATEDVSSHANDLER_017");
				}
			}
			catch (Exception e)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
				throw new Exception("ALTERR_COORDINATEDVSSHANDLER_017");
			}
		}

		/// <summary>
		/// Passes the host list and heartbeatOlderThanMinutes through unchanged in a single call;
		/// failures report code 018.
		/// </summary>
		public void RemoveVolumesNotUsingCbtForHosts(List<string> hostIds, int heartbeatOlderThanMinutes)
		{
			ServiceReturn returnObj = null;

			try
			{
				agentCustomAuthProxyHelper.OpenConnection(
					connectionManager.GetDefaultConnectionDetails(),
					delegate(IAgentCustomAuthService proxy)
					{
						returnObj = proxy.RemoveVolumesNotUsingCbtForHosts(hostIds, heartbeatOlderThanMinutes);
					},
					null,
					ServiceTimeoutType.FileCopy,
					false);

				if (returnObj.ReturnResult != ServiceReturnResult.Success)
				{
					logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Call returned with result: {0}", returnObj.ReturnResult));
					throw new Exception("ALTERR_COORDINATEDVSSHANDLER_018");
				}
			}
			catch (Exception e)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
				throw new Exception("ALTERR_COORDINATEDVSSHANDLER_018");
			}
		}

		/// <summary>
		/// Sends the snapshot request id and snapshot id to the service's SetCbtReady operation;
		/// failure reports code 013.
		/// </summary>
		public void SetCbtReady(string snapshotRequestId, string snapshotId)
		{
			ServiceReturn returnObj = null;

			try
			{
				agentCustomAuthProxyHelper.OpenConnection(
					connectionManager.GetDefaultConnectionDetails(),
					delegate(IAgentCustomAuthService proxy)
					{
						returnObj = proxy.SetCbtReady(snapshotRequestId, snapshotId);
					},
					null,
					ServiceTimeoutType.FileCopy,
					false);

				if (returnObj.ReturnResult != ServiceReturnResult.Success)
				{
					logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Call returned with result: {0}", returnObj.ReturnResult));
					throw new Exception("ALTERR_COORDINATEDVSSHANDLER_013");
				}
			}
			catch (Exception e)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
				throw new Exception("ALTERR_COORDINATEDVSSHANDLER_013", e);
			}
		}

		/// <summary>
		/// Sends the whole SnapshotRequest object in one call and returns nothing, since only the
		/// status is checked; failure reports code 014.
		/// </summary>
		public void InsertSnapshotRequest(SnapshotRequest snapshotRequest)
		{
			ServiceReturn returnObj = null;

			try
			{
				agentCustomAuthProxyHelper.OpenConnection(
					connectionManager.GetDefaultConnectionDetails(),
					delegate(IAgentCustomAuthService proxy)
					{
						returnObj = proxy.InsertSnapshotRequest(snapshotRequest);
					},
					null,
					ServiceTimeoutType.FileCopy,
					false);

				if (returnObj.ReturnResult != ServiceReturnResult.Success)
				{
					logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Call returned with result: {0}", returnObj.ReturnResult));
					throw new Exception("ALTERR_COORDINATEDVSSHANDLER_014");
				}
			}
			catch (Exception e)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
				throw new Exception("ALTERR_COORDINATEDVSSHANDLER_014", e);
			}
		}
	}
}
