/*
 * Declares the restore wizard operations as JSON web endpoints, all POSTs answering with a
 * SimpleResponse. Single-argument calls send their object or list bare as the body; the two calls
 * that pair one backup location with a list of selected machines wrap both in one JSON object
 * keyed by parameter name.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface
{
    /// <summary>
    /// The controller's restore wizard operations (the engine's api/Restore repeats them).
    /// </summary>
    [ServiceContract]
    public interface IUserInterfaceRestore
    {
        /// <summary>
        /// Configured and unconfigured backup locations have separate calls, each taking a JSON
        /// array of location briefs as the whole body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetConfiguredVirtualMachinesForRestore(List<BackupLocationBrief> configuredBackupLocations);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetUnconfiguredVirtualMachinesForRestore(List<BackupLocationBrief> unconfiguredBackupLocations);

        /// <summary>
        /// Same parameters and wrapping as GetRestoreInfoFromBackupLocation below; the name is used
        /// as it stands and is also the operation name.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetMilstoneRestoreInfoFromBackupLocation(BackupLocationBrief backupLocationBrief, List<VirtualMachineRestoreDetailsBrief> selectedVirtualMachines);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetRestoreInfoFromBackupLocation(BackupLocationBrief backupLocationBrief, List<VirtualMachineRestoreDetailsBrief> selectedVirtualMachines);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse ValidateDecryptionKey(ValidateDecryptionKeyBrief validateDecryptionKeyBrief);

        /// <summary>
        /// Takes the mounted drive statuses as a JSON array body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse UnmountDrives(List<MountedDriveStatusBrief> mountedDriveStatusesBrief);
    }
}
