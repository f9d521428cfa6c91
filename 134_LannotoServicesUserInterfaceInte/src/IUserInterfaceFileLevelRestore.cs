using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

using Lannoto.Contracts.Data.DriveManagement.Rest;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface
{
    /// <summary>
    /// Service contact for File Level Restore.
    /// </summary>
    [ServiceContract]
    public interface IUserInterfaceFileLevelRestore
    {
        /// <summary>
        /// Lists the vhd/x files.
        /// </summary>
        /// <param name="virtualDiskBrief">The virtual disk object.</param>
        /// <param name="hostBrief">Brief container for host configuration data.</param>
        /// <param name="backupLocationBrief">Destination information.</param>
        /// <param name="hostId">The hostId.</param>
        /// <param name="clusterId">The clusterId.</param>
        /// <param name="virtualMachineSystemId">The virtual machine system id.</param>
        /// <param name="versionFormat">The version format.</param>
        /// <param name="customerId">Customer id</param>
        /// <returns>
        /// The list of virtual disks.
        /// </returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse ListVirtualDisks(
            ListVirtualDiskBrief virtualDiskBrief,
            HostBrief hostBrief,
            BackupLocationBrief backupLocationBrief,
            string hostId,
            string clusterId,
            string virtualMachineSystemId,
            int versionFormat,
            string customerId);

        /// <summary>
        /// Opens the virtual disk.
        /// </summary>
        /// <param name="openVirtualDiskBrief">The open virtual disk brief.</param>
        /// <param name="hostId">The host id.</param>
        /// <param name="clusterId">The cluster id.</param>
        /// <param name="virtualMachineSystemId">The virtual machine system id.</param>
        /// <param name="versionFormat">The version format.</param>
        /// <param name="customerId">Customer id</param>
        /// <returns>
        /// The the response.
        /// </returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse OpenVirtualDisk(OpenVirtualDiskBrief openVirtualDiskBrief, string hostId, string clusterId,
            string virtualMachineSystemId, int versionFormat, string customerId);

        /// <summary>
        /// Closes the virtual disk.
        /// </summary>
        /// <param name="virtualDiskId">The virtual disk id.</param>
        /// <returns>
        /// The the response.
        /// </returns>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse CloseVirtualDisk(string virtualDiskId);

        /// <summary>
        /// Lists the valid partitions.
        /// </summary>
        /// <param name="virtualDiskId">The virtual disk id.</param>
        /// <returns>
        /// The list of partitions.
        /// </returns>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse ListValidPartitions(string virtualDiskId);

        /// <summary>
        /// Opens the partition.
        /// </summary>
        /// <param name="partitionBrief">The partition brief.</param>
        /// <returns>
        /// The the response.
        /// </returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse OpenPartition(PartitionBrief partitionBrief);

        /// <summary>
        /// Closes the partition.
        /// </summary>
        /// <param name="partitionBrief">The partition brief.</param>
        /// <returns>
        /// The the response.
        /// </returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse ClosePartition(PartitionBrief partitionBrief);

        /// <summary>
        /// Ends the virtual disk connection
        /// </summary>
        /// <param name="virtualDiskId">The virtual disk id.</param>
        /// <returns>
        /// The the response.
        /// </returns>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse EndOperation(string virtualDiskId);

        /// <summary>
        /// Extracts the ruleset on to a virtual disk.
        /// </summary>
        /// <param name="extractRulesetBrief">The brief container for extracting a ruleset.</param>
        /// <returns>
        /// The the response.
        /// </returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse ExtractRuleset(ExtractRulesetBrief extractRulesetBrief);

        /// <summary>
        /// Gets the directory list.
        /// </summary>
        /// <param name="virtualDiskId">The virtual disk id.</param>
        /// <param name="directoryPath">The directory path.</param>
        /// <returns>
        /// The directory list.
        /// </returns>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        IEnumerable<TreeviewNode> GetDirectoryList(string virtualDiskId, string directoryPath);

        /// <summary>
        /// Sorts the file list.
        /// </summary>
        /// <param name="column">The column.</param>
        /// <param name="isAscending">if set to <c>true</c> [is ascending].</param>
        /// <returns>
        /// The the response.
        /// </returns>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse SortFileList(int column, bool isAscending);

        /// <summary>
        /// Gets the file list.
        /// </summary>
        /// <param name="virtualDiskId">The virtual disk id.</param>
        /// <param name="directoryPath">The directory path.</param>
        /// <param name="page">The page.</param>
        /// <param name="amount">The amount.</param>
        /// <returns>
        /// The the response.
        /// </returns>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetFileList(string virtualDiskId, string directoryPath, int page, int amount);
    }
}
