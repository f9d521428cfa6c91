/*
 * Operations invoked on an agent to stop and continue backups, reset the endpoint id, abort or
 * start jobs, push settings, generate error reports, list drives and directories, create folders
 * and test a network share. Every member carries OperationContract, while the interface itself has
 * no ServiceContract attribute.
 */
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.LocationManagement;
using WelleRix.Contracts.Dto.Enums.Common;
using System.Collections.Generic;
using System.ServiceModel;

namespace Lannoto.EndPointBackup.Contracts.Interfaces
{
    public interface IAgentCallback
    {
        [OperationContract]
        void StopBackups();

        [OperationContract]
        void ContinueBackups();

        [OperationContract]
        void ResetEndpointId();

        [OperationContract]
        void AbortJob(string jobId);

        [OperationContract]
        void StartBackup(bool manualBackup);

        [OperationContract]
        void StartRestore(RestoreDetails restoreDetails);

        [OperationContract]
        void UpdateSettings(FullEndpointSettings endpointSettings);

        [OperationContract]
        void GenerateErrorReport(ErrorReportDetails errorReportDetails);

        /// <summary>
        /// DriveInfo here is not System.IO.DriveInfo, because System.IO is not imported; the name
        /// resolves from an imported or enclosing namespace.
        /// </summary>
        [OperationContract]
        List<DriveInfo> GetDriveInfo();

        [OperationContract]
        List<DirectoryDetails> ListDirectory(string root, bool ignoreHiddenOrSystem);

        [OperationContract]
        CreateNewFolderResult CreateDirectory(string path, string folderName);

        /// <summary>
        /// The result comes back as one of the availability values, such as IncorrectCredentials or
        /// NoWriteAccess, and not as a bool.
        /// </summary>
        [OperationContract]
        BackupLocationAvailablityStatus TestNetworkConnection(string networkPath, string networkDomain, string networkUsername, string networkPassword);
    }
}
