/*
 * Exchange item-level restore, directory browsing and creation, archived job history queries and
 * host cluster discovery are exposed here as agent service calls. Each call returns a
 * ServiceReturn instead of throwing: any exception is caught and wrapped with an error code. The
 * Exchange calls first verify the session token. They then run against the local
 * exchangeRestoreProvider when the host id is blank, or otherwise forward the same call to the
 * backup agent on that host through a proxy connection. Job history is read through a query token:
 * BeginJobHistoryQuery creates it, the paging calls consume it, and EndJobHistoryQuery passes it
 * back to the provider.
 */
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Logging;
using Lannoto.Contracts.Data.Maintenance;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Data.Replication;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.ProfileMigration;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Providers.Proxmox;
using Lannoto.Providers.Ssh;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Services.BackupAgent.Proxy;
using Lannoto.Vmb.SharedContracts.Data;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
	// Use this to control the Agent
	public partial class AgentService : IAgentService
	{
		/// <summary>
		/// With a blank connectedHostId, success is reported as soon as the local provider is
		/// disposed. With a host id, success is taken from the sub-agent's own out value, but only
		/// when its ServiceReturn is OK.
		/// </summary>
		public ServiceReturn ExchangeItemLevelRestoreDispose(string sessionToken, string connectedHostId, out bool success)
		{
			// Set to false first so that the authentication and error returns report failure.
			success = false;
			try
			{
				// Verify the session is still true or not
				if (!VerifySessionToken(sessionToken)) return Response.Map( ServiceReturnResult.FailedAuthentication , new Exception( "ALTERR_AGENTSERVICE_284" ) );

				// Delegate to lower level backup agent service if configured to use a host other than the machine that is running this code
				if (string.IsNullOrWhiteSpace(connectedHostId))
				{
					// Run local
					exchangeRestoreProvider?.Dispose();
					// The null-conditional call above means that an exchangeRestoreProvider that
					// was never created still counts as a successful dispose.
					success = true;
				}
				else
				{
					// These locals receive the proxy's results because C# does not let a lambda
					// capture an out parameter; they are copied into the out parameter once the
					// call returns.
					bool subAgentSuccess = false; ServiceReturn serviceReturn = null;
					// The host id is resolved to connection details for the backup agent on that
					// host.
					IServiceConnectionDetails connection = connectionManager.GetConnectionByHostId( connectedHostId );

					// OpenConnection supplies the proxy to the callback, which casts it to the
					// Exchange item-level restore interface so that the same operation runs
					// remotely with the caller's session token.
					backupAgentProxyHelper.OpenConnection( connection , serviceProxy =>
					{
						serviceReturn = ((IBackupAgentExchangeItemLevelRestore)serviceProxy).ExchangeItemLevelRestoreDispose( sessionToken , out subAgentSuccess );
					} );
					// A non-OK remote result becomes an exception whose message joins this call's
					// code and the remote result name with "|^|". For example, a remote
					// FailedAuthentication gives "ALTERR_AGENTSERVICE_376|^|FailedAuthentication".
					// The catch below then wraps that in ALTERR_AGENTSERVICE_104.
					if ( serviceReturn.ReturnResult != ServiceReturnResult.OK ) throw new Exception( "ALTERR_AGENTSERVICE_376"
						+ "|^|" + serviceReturn.ReturnResult.ToString() );
					else success = subAgentSuccess;
				}

				return Response.Map( ServiceReturnResult.OK );
			}
			catch ( Exception ex )
			{
				// Only the message is traced here, not the exception; the exception travels back
				// inside the ServiceReturn.
				Tracer.Error( "Failed to dispose exchange item level restore" , this );
				return Response.Map( ServiceReturnResult.Error , new Exception( "ALTERR_AGENTSERVICE_104" , ex ) );
			}
		}

		/// <summary>
		/// Lists the child nodes of nodeId within the Exchange restore session identified by
		/// exchangeSessionToken. Unlike the dispose call, the local path calls the provider without
		/// a null check, so a missing provider ends in the catch as ALTERR_AGENTSERVICE_105.
		/// </summary>
		public ServiceReturn GetExchangeSubfolders( string sessionToken , string connectedHostId , string nodeId , Guid exchangeSessionToken , out List<ExchangeTreeNode> exchangeTreeNodeList )
		{
			// Starts as an empty list, so the authentication and error returns hand back an empty
			// list rather than null.
			exchangeTreeNodeList = new List<ExchangeTreeNode>();
			try
			{
				// Verify the session is still true or not
				if ( !VerifySessionToken( sessionToken ) ) return Response.Map( ServiceReturnResult.FailedAuthentication , new Exception( "ALTERR_AGENTSERVICE_285" ) );

				// Delegate to lower level backup agent service if configured to use a host other than the machine that is running this code
				if ( string.IsNullOrWhiteSpace( connectedHostId ) )
				{
					// Run local
					exchangeTreeNodeList = exchangeRestoreProvider.GetSubfolders( nodeId , exchangeSessionToken );
				}
				else
				{
					// The remote result is collected in a captured local and copied to the out
					// parameter only after an OK result; on any failure the caller keeps the empty
					// list.
					List<ExchangeTreeNode> subAgentExchangeTreeNodeList = new List<ExchangeTreeNode>(); ServiceReturn serviceReturn = null;
					IServiceConnectionDetails connection = connectionManager.GetConnectionByHostId( connectedHostId );

					backupAgentProxyHelper.OpenConnection( connection , serviceProxy =>
					{
						serviceReturn = ((IBackupAgentExchangeItemLevelRestore)serviceProxy).GetExchangeSubfolders( sessionToken , nodeId , exchangeSessionToken , out subAgentExchangeTreeNodeList );
					} );
					// The thrown code 377 is wrapped by the catch below into
					// ALTERR_AGENTSERVICE_105.
					if ( serviceReturn.ReturnResult != ServiceReturnResult.OK ) throw new Exception( "ALTERR_AGENTSERVICE_377"
						+ "|^|" + serviceReturn.ReturnResult.ToString() );
					else exchangeTreeNodeList = subAgentExchangeTreeNodeList;
				}

				return Response.Map( ServiceReturnResult.OK );
			}
			catch ( Exception ex )
			{
				return Response.Map( ServiceReturnResult.Error , new Exception( "ALTERR_AGENTSERVICE_105" , ex ) );
			}
		}

		/// <summary>
		/// Passes exchangeSessionToken to the provider's ResetExtractList, either locally or on the
		/// sub-agent. There is no out value, so the ServiceReturn is the only result.
		/// </summary>
		public ServiceReturn ExchangeItemLevelRestoreResetExtractionList( string sessionToken
			, string connectedHostId , Guid exchangeSessionToken )
		{
			try
			{
				// Verify the session is still true or not
				if ( !VerifySessionToken( sessionToken ) ) return Response.Map( ServiceReturnResult.FailedAuthentication , new Exception( "ALTERR_AGENTSERVICE_286" ) );

				// Delegate to lower level backup agent service if configured to use a host other than the machine that is running this code
				if ( string.IsNullOrWhiteSpace( connectedHostId ) )
				{
					// Run local
					exchangeRestoreProvider.ResetExtractList( exchangeSessionToken );
				}
				else
				{
					// Only the remote ServiceReturn is needed, because the operation has no
					// outputs.
					ServiceReturn serviceReturn = null;
					IServiceConnectionDetails connection = connectionManager.GetConnectionByHostId( connectedHostId );

					backupAgentProxyHelper.OpenConnection( connection , serviceProxy =>
					{
						serviceReturn = ((IBackupAgentExchangeItemLevelRestore)serviceProxy).ExchangeItemLevelRestoreResetExtractionList( sessionToken , exchangeSessionToken );
					} );
					if ( serviceReturn.ReturnResult != ServiceReturnResult.OK ) throw new Exception( "ALTERR_AGENTSERVICE_378"
						+ "|^|" + serviceReturn.ReturnResult.ToString() );
				}

				return Response.Map( ServiceReturnResult.OK );
			}
			catch ( Exception ex )
			{
				return Response.Map( ServiceReturnResult.Error , new Exception( "ALTERR_AGENTSERVICE_106" , ex ) );
			}
		}

		/// <summary>
		/// Passes the column and direction to SortActiveMailList for the given Exchange session.
		/// Nothing is returned apart from the ServiceReturn.
		/// </summary>
		public ServiceReturn ExchangeItemLevelRestoreSortActiveMailList( string sessionToken
			, string connectedHostId , ExchangeColumn column , bool isAscending , Guid exchangeSessionToken )
		{
			try
			{
				// Verify the session is still true or not
				if ( !VerifySessionToken( sessionToken ) ) return Response.Map( ServiceReturnResult.FailedAuthentication , new Exception( "ALTERR_AGENTSERVICE_429" ) );

				// Delegate to lower level backup agent service if configured to use a host other than the machine that is running this code
				if ( string.IsNullOrWhiteSpace( connectedHostId ) )
				{
					// Run local
					exchangeRestoreProvider.SortActiveMailList( column , isAscending , exchangeSessionToken );
				}
				else
				{
					// The column and sort direction are forwarded unchanged to the sub-agent.
					ServiceReturn serviceReturn = null;
					IServiceConnectionDetails connection = connectionManager.GetConnectionByHostId( connectedHostId );

					backupAgentProxyHelper.OpenConnection( connection , serviceProxy =>
					{
						serviceReturn = ((IBackupAgentExchangeItemLevelRestore)serviceProxy).ExchangeItemLevelRestoreSortActiveMailList( sessionToken , column , isAscending , exchangeSessionToken );
					} );
					if ( serviceReturn.ReturnResult != ServiceReturnResult.OK ) throw new Exception( "ALTERR_AGENTSERVICE_431"
						+ "|^|" + serviceReturn.ReturnResult.ToString() );
				}

				return Response.Map( ServiceReturnResult.OK );
			}
			catch ( Exception ex )
			{
				return Response.Map( ServiceReturnResult.Error , new Exception( "ALTERR_AGENTSERVICE_433" , ex ) );
			}
		}

		/// <summary>
		/// Here the host id parameter is hostId. The same blank-means-local rule applies.
		/// </summary>
		public ServiceReturn ExchangeItemLevelResotreGetCurrentMailboxCount( string sessionToken , string hostId , Guid exchangeSessionToken , out int currentMailboxCount )
		{
			// Reported as 0 whenever authentication fails or an error occurs.
			currentMailboxCount = 0;
			try
			{
				// Verify the session is still true or not
				if ( !VerifySessionToken( sessionToken ) ) return Response.Map( ServiceReturnResult.FailedAuthentication , new Exception( "ALTERR_AGENTSERVICE_430" ) );

				// Delegate to lower level backup agent service if configured to use a host other than the machine that is running this code
				if ( string.IsNullOrWhiteSpace( hostId ) )
				{
					// Run local
					currentMailboxCount = exchangeRestoreProvider.CurrentMailboxCount( exchangeSessionToken );
				}
				else
				{
					int subAgentCurrentMailboxCount = 0; ServiceReturn serviceReturn = null;
					IServiceConnectionDetails connection = connectionManager.GetConnectionByHostId( hostId );

					backupAgentProxyHelper.OpenConnection( connection , serviceProxy =>
					{
						serviceReturn = ((IBackupAgentExchangeItemLevelRestore)serviceProxy).ExchangeItemLevelRestoreGetCurrentMailboxCount( sessionToken , exchangeSessionToken , out subAgentCurrentMailboxCount );
					} );
					if ( serviceReturn.ReturnResult != ServiceReturnResult.OK ) throw new Exception( "ALTERR_AGENTSERVICE_432"
						+ "|^|" + serviceReturn.ReturnResult.ToString() );
					// Reached only after the OK check above, because a non-OK result throws first.
					currentMailboxCount = subAgentCurrentMailboxCount;
				}

				return Response.Map( ServiceReturnResult.OK );
			}
			catch ( Exception ex )
			{
				return Response.Map( ServiceReturnResult.Error , new Exception( "ALTERR_AGENTSERVICE_434" , ex ) );
			}
		}

		/// <summary>
		/// A null host means the machine running this code; a Hyper-V host goes to the remote
		/// environment provider; every other host type returns NotSupportedException. A provider
		/// returning true gives OK. A provider returning false falls through to the flag checks
		/// below, which pick the error code.
		/// </summary>
		public ServiceReturn CreateNewDirectory( HostBase host , string parentPath , string folderName
			, out string newFolderPath )
		{
			newFolderPath = "";
			// These flags are filled by the provider's out parameters and read after the switch to
			// choose between codes 394, 395 and 396.
			bool ofs = false , t = false;
			try
			{
				// Local machine
				if ( host == null )
				{
					// Delegate all calls to the environment provider
					if ( providerFactory.AgentEnvironmentProvider.CreateNewDirectory( parentPath , folderName , out newFolderPath , out t , out ofs ) ) return Response.Map( ServiceReturnResult.OK );
				}
				else
				{
					switch ( host.HostType )
					{
						// Use this property as it provides out of the box PowerShell disposal
						case HostType.HyperV:
							// On false this breaks out of the switch and continues to the flag
							// checks rather than returning.
							if ( providerFactory.GetHyperVRemoteEnvironmentProvider( logProvider ).CreateNewDirectory( host , parentPath , folderName , out newFolderPath , out t , out ofs ) ) return Response.Map( ServiceReturnResult.OK );
							break;
						case HostType.VCENTER:
							return Response.Map( ServiceReturnResult.Error , new NotSupportedException() );
						default:
							return Response.Map( ServiceReturnResult.Error , new NotSupportedException() );
					}
				}

				// The ofs flag is checked before t. For example, a false result with both flags
				// set returns ALTERR_AGENTSERVICE_394. With neither flag set, the result is the
				// generic 396.
				if ( ofs ) return Response.Map( ServiceReturnResult.Error , new Exception( "ALTERR_AGENTSERVICE_394" ) );
				if ( t ) return Response.Map( ServiceReturnResult.Error , new Exception( "ALTERR_AGENTSERVICE_395" ) );
				return Response.Map( ServiceReturnResult.Error , new Exception( "ALTERR_AGENTSERVICE_396" ) );
			}
			catch ( Exception ex )
			{
				return Response.Map( ServiceReturnResult.Error , new Exception( "ALTERR_AGENTSERVICE_106" , ex ) );
			}
		}

		/// <summary>
		/// Lists the subdirectories of directoryPath, passing ignoreHiddenOrSystem through to the
		/// provider. A null host means the local machine, Hyper-V hosts go to the remote provider,
		/// and any other host type returns NotSupportedException.
		/// </summary>
		public ServiceReturn GetSubDirectories( HostBase host , string directoryPath
			, bool ignoreHiddenOrSystem , out List<LannotoDirectoryInfo> subDirectories )
		{
			// Starts empty so that the unsupported and error returns give an empty list.
			subDirectories = new List<LannotoDirectoryInfo>();
			try
			{
				// Local machine
				if ( host == null )
				{
					// Delegate all calls to the environment provider
					subDirectories = providerFactory.AgentEnvironmentProvider.GetSubDirectories( directoryPath , ignoreHiddenOrSystem );
				}
				else
				{
					// Use this property as it provides out of the box PowerShell disposal
					switch ( host.HostType )
					{
						case HostType.HyperV:
							// The remote provider's list replaces the default empty list as is.
							subDirectories = providerFactory.GetHyperVRemoteEnvironmentProvider( logProvider ).GetSubDirectories( host , directoryPath , ignoreHiddenOrSystem );
							break;
						case HostType.VCENTER:
							return Response.Map( ServiceReturnResult.Error , new NotSupportedException() );
						default:
							return Response.Map( ServiceReturnResult.Error , new NotSupportedException() );
					}
				}

				return Response.Map( ServiceReturnResult.OK );
			}
			catch ( Exception ex )
			{
				return Response.Map( ServiceReturnResult.Error , new Exception( "ALTERR_AGENTSERVICE_107" , ex ) );
			}
		}

		/// <summary>
		/// The from and to bounds are nullable and passed unchanged to the provider together with
		/// the parameters object. The token it returns is the handle that the validity, paging and
		/// end calls take.
		/// </summary>
		public ServiceReturn BeginJobHistoryQuery( string sessionToken , out string queryToken
			, DateTime? from , DateTime? to , ArchivedJobQueryParameters parameters )
		{
			// Stays null unless the provider returns a token.
			queryToken = null;
			try
			{
				// Verify the session is still true or not
				if ( !VerifySessionToken( sessionToken ) ) return Response.Map( ServiceReturnResult.FailedAuthentication , new Exception( "ALTERR_AGENTSERVICE_289" ) );

				queryToken = providerFactory.ArchivedJobProvider.BeginQuery( from , to , parameters );

				return Response.Map( ServiceReturnResult.OK );
			}
			catch ( Exception E )
			{
				Tracer.Error( "Job History query could not be started" , E , this );
				return Response.Map( ServiceReturnResult.Error , new Exception( "ALTERR_AGENTSERVICE_109" , E ) );
			}

		}

		/// <summary>
		/// Asks the provider whether the query token is still usable. isValid stays false on
		/// authentication failure or error.
		/// </summary>
		public ServiceReturn IsJobHistoryQueryTokenValid( string sessionToken , string queryToken
			, out bool isValid )
		{
			isValid = false;
			try
			{
				// Verify the session is still true or not
				if ( !VerifySessionToken( sessionToken ) ) return Response.Map( ServiceReturnResult.FailedAuthentication , new Exception( "ALTERR_AGENTSERVICE_290" ) );

				isValid = providerFactory.ArchivedJobProvider.IsQueryTokenValid( queryToken );

				return Response.Map( ServiceReturnResult.OK );
			}
			catch ( Exception ex )
			{
				return Response.Map( ServiceReturnResult.Error , new Exception( "ALTERR_AGENTSERVICE_110" , ex ) );
			}
		}

		/// <summary>
		/// Returns the next page of the query, up to maxItems entries, which defaults to
		/// Int32.MaxValue. moreJobsAvailable comes straight from the provider.
		/// </summary>
		public ServiceReturn GetNextJobHistoryEntries( string sessionToken , string queryToken
			, out List<ArchivedJob> archivedJobs , out bool moreJobsAvailable
			, int maxItems = Int32.MaxValue )
		{
			// Null, not an empty list, on failure, so callers must check the ServiceReturn before
			// using the list.
			archivedJobs = null;
			moreJobsAvailable = false;
			try
			{
				// Verify the session is still true or not
				if ( !VerifySessionToken( sessionToken ) ) return Response.Map( ServiceReturnResult.FailedAuthentication , new Exception( "ALTERR_AGENTSERVICE_291" ) );

				archivedJobs = providerFactory.ArchivedJobProvider.GetNext( queryToken , out moreJobsAvailable , maxItems );
				return Response.Map( ServiceReturnResult.OK );
			}
			catch ( Exception E )
			{
				Tracer.Error( "Retrieval of job history failed" , E , this );
				return Response.Map( ServiceReturnResult.Error , new Exception( "ALTERR_AGENTSERVICE_111" , E ) );
			}

		}

		/// <summary>
		/// Takes no query token. It asks the provider's GetSets for up to maxItems entries.
		/// </summary>
		public ServiceReturn GetJobHistorySets( string sessionToken , out List<ArchivedJob> archivedJobs
			, int maxItems = Int32.MaxValue )
		{
			archivedJobs = null;
			try
			{
				// Verify the session is still true or not
				if ( !VerifySessionToken( sessionToken ) ) return Response.Map( ServiceReturnResult.FailedAuthentication , new Exception( "ALTERR_AGENTSERVICE_291" ) );

				archivedJobs = providerFactory.ArchivedJobProvider.GetSets( maxItems );
				return Response.Map( ServiceReturnResult.OK );
			}
			catch ( Exception ex )
			{
				return Response.Map( ServiceReturnResult.Error , new Exception( "ALTERR_AGENTSERVICE_111" , ex ) );
			}
		}

		/// <summary>
		/// Has the same shape as GetNextJobHistoryEntries but reads through the provider's GetNew
		/// for the same query token.
		/// </summary>
		public ServiceReturn GetNewJobHistoryEntries( string sessionToken , string queryToken
			, out List<ArchivedJob> archivedJobs , out bool moreJobsAvailable
			, int maxItems = Int32.MaxValue )
		{
			archivedJobs = null;
			moreJobsAvailable = false;
			try
			{
				// Verify the session is still true or not
				if ( !VerifySessionToken( sessionToken ) ) return Response.Map( ServiceReturnResult.FailedAuthentication , new Exception( "ALTERR_AGENTSERVICE_292" ) );

				archivedJobs = providerFactory.ArchivedJobProvider.GetNew( queryToken , out moreJobsAvailable , maxItems );
				return Response.Map( ServiceReturnResult.OK );
			}
			catch ( Exception ex )
			{
				return Response.Map( ServiceReturnResult.Error , new Exception( "ALTERR_AGENTSERVICE_112" , ex ) );
			}
		}

		/// <summary>
		/// Hands the query token back to the provider's EndQuery. Errors are traced before being
		/// returned.
		/// </summary>
		public ServiceReturn EndJobHistoryQuery( string sessionToken , string queryToken )
		{
			try
			{
				// Verify the session is still true or not
				if ( !VerifySessionToken( sessionToken ) ) return Response.Map( ServiceReturnResult.FailedAuthentication , new Exception( "ALTERR_AGENTSERVICE_293" ) );

				providerFactory.ArchivedJobProvider.EndQuery( queryToken );

				return Response.Map( ServiceReturnResult.OK );
			}
			catch ( Exception E )
			{
				Tracer.Error( "Job History query could not be ended" , E , this );
				return Response.Map( ServiceReturnResult.Error , new Exception( "ALTERR_AGENTSERVICE_113" , E ) );
			}
		}

		/// <summary>
		/// Looks up the archived result of a single job id. archivedJob stays null on failure.
		/// </summary>
		public ServiceReturn GetJobResult( string sessionToken , string jobId , out ArchivedJob archivedJob )
		{
			archivedJob = null;
			try
			{

				// Verify the session is still true or not
				if ( !VerifySessionToken( sessionToken ) ) return Response.Map( ServiceReturnResult.FailedAuthentication , new Exception( "ALTERR_AGENTSERVICE_295" ) );

				archivedJob = providerFactory.ArchivedJobProvider.GetJobResult( jobId );

				return Response.Map( ServiceReturnResult.OK );
			}
			catch ( Exception ex )
			{
				return Response.Map( ServiceReturnResult.Error , new Exception( "ALTERR_AGENTSERVICE_115" , ex ) );
			}
		}

		// This is used by AC Prototype but only when they need results from the last few jobs
		// This is because the portal does not keep these records.
		public ServiceReturn GetMultipleJobResults( string sessionToken , List<string> jobIds
			, out List<ArchivedJob> archivedJobs , out List<VirtualMachineSummaryBackup> cdpResults )
		{
			archivedJobs = null;
			cdpResults = null;
			try
			{

				// Verify the session is still true or not
				if ( !VerifySessionToken( sessionToken ) ) return Response.Map( ServiceReturnResult.FailedAuthentication , new Exception( "ALTERR_AGENTSERVICE_296" ) );

				// The batch overload of GetJobResult is used here, taking the whole id list at
				// once.
				archivedJobs = providerFactory.ArchivedJobProvider.GetJobResult( jobIds );

				// This is temporary until CDP syncs with disk jobs.
				if ( archivedJobs == null || jobIds.Count != archivedJobs.Count )
				{
					// The job ids with no archived entry are sent to the CDP lookup. For example,
					// ids [a, b, c] with archived results for a and c give [b]; a null archive
					// result sends every id.
					List<string> jobIdsForCDP = archivedJobs == null ? jobIds : jobIds.Except( archivedJobs.Select( s => s.JobId ) ).ToList();

					// The lookup runs only when the counts differ. When every id matched,
					// cdpResults stays null.
					cdpResults = providerFactory.VirtualMachineSummaryProvider.GetBackupInformation( jobIdsForCDP );
				}

				return Response.Map( ServiceReturnResult.OK );
			}
			catch ( Exception ex )
			{
				return Response.Map( ServiceReturnResult.Error , new Exception( "ALTERR_AGENTSERVICE_116" , ex ) );
			}
		}



		/// <summary>
		/// The cluster is discovered through the provider that matches the host type. Hyper-V and
		/// vCenter use environment providers, and Proxmox opens its own SSH session. A null host,
		/// or an unknown type via the ArgumentOutOfRangeException, ends in the catch as
		/// ALTERR_AGENTSERVICE_118.
		/// </summary>
		public ServiceReturn GetCluster( HostBase host , out HostCluster hostCluster )
		{
			hostCluster = null;
			try
			{
				switch ( host.HostType )
				{
					case HostType.HyperV:
						// Use this property as it provides out of the box PowerShell disposal
						hostCluster = providerFactory.GetHyperVRemoteEnvironmentProvider( logProvider ).GetCluster( host );
						break;
					case HostType.VCENTER:
						hostCluster = providerFactory.GetVmwareHostEnvironmentProvider( logProvider ).GetCluster( host );
						break;

					case HostType.Proxmox:
						{
							// The as cast yields null for any other credential type, and the
							// dereference below then throws, which the catch turns into error 118.
							UserAccountCredential CredentialsUsed = host.Credentials as UserAccountCredential;

							// The SSH session uses the host address, the first entry of HostPorts,
							// and password credentials. The using block disposes the session as
							// soon as the cluster nodes, or the single standalone node, have been
							// read.
							using ( EnvironmentOpera Opera = new EnvironmentOpera( new PasswordConnectionInfo( host.HostAddress , host.HostPorts.FirstOrDefault()
								, CredentialsUsed.Username , CredentialsUsed.Password )
								, OperaHelper.ProxmoxOptions , null ) )
								hostCluster = Opera.GetClusterNodesOrStandaloneNode( SshCommandProfile.ReasonableSync );
						}
						break;

					default:
						// Any host type not listed above is reported as an error through the catch
						// rather than returning an empty cluster.
						throw new ArgumentOutOfRangeException( "host.HostType" );
				}
				return Response.Map( ServiceReturnResult.OK );
			}
			catch ( Exception ex )
			{
				return Response.Map( ServiceReturnResult.Error , new Exception( "ALTERR_AGENTSERVICE_118" , ex ) );
			}
		}
	}
}
