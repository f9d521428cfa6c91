/*
 * Declares WCF reporting queries: replication history charts for one virtual machine, archived
 * jobs and error history. The archive and error queries share one shape, taking a parameters
 * object and returning rows plus two counts through out values. Every query here takes a session
 * token.
 */
namespace Lannoto.Services.Agent.Interface
{
    using Lannoto.Contracts.Data.Charts;
    using Lannoto.Contracts.Data.HostManagement;
    using Lannoto.Contracts.Data.Messages;
    using System.Collections.Generic;
    using System.ServiceModel;

    using Lannoto.Contracts.Data.Services;
    using Lannoto.Contracts.Data.Jobs;
	using Vmb.SharedContracts.Data.Config;

	[ServiceContract]
	public interface IAgentReports
	{
		#region Replication

		/// <summary>
		/// Selects one virtual machine by its id string and returns chart data in the ServiceReturn
		/// payload.
		/// </summary>
		[OperationContract]
		ServiceReturn<List<ReplicationHistoryChart>> GetReplicationHistory(string sessionToken, string virtualMachineId, bool onlyRecent);
		#endregion

		#region Archive

		/// <summary>
		/// totalRecords and totalRecordsDisplay are two separate counts of matching records, as
		/// paged tables need. hostTypeList defaults to null, no host filter.
		/// </summary>
		[OperationContract]
        ServiceReturn GetArchivedOperations(string sessionToken, ArchivedOperationsQueryParameters archivedOperationsQueryParameters, out IEnumerable<ArchivedJob> archivedJobs, out int totalRecords, out int totalRecordsDisplay, List<HostType> hostTypeList = null);

		#endregion

		#region Error History

		/// <summary>
		/// Mirrors GetArchivedOperations but has no hostTypeList filter, and its rows are
		/// ErrorMessage instead of ArchivedJob.
		/// </summary>
		[OperationContract]
		ServiceReturn GetErrorHistory(string sessionToken, ErrorHistoryQueryParameters errorHistoryQueryParameters, out IEnumerable<ErrorMessage> errorMessages, out int totalRecords, out int totalRecordsDisplay);
		#endregion
	}

}
