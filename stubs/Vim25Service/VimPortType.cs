// Stand-in for the vSphere API binding (Vim25Service): the service contract of the vSphere Web
// Services endpoint (https://host/sdk), with the operations the product calls.
namespace Vim25Api
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// The svcutil-generated vSphere contract puts XmlSerializerFormat on its operations. This stub
    /// declares no serializer format, so WCF would fall back to DataContractSerializer for these
    /// types.
    /// </summary>
    [ServiceContract(Namespace = "urn:vim25", ConfigurationName = "Vim25Api.VimPortType")]
    public interface VimPortType
    {
        [OperationContract(Action = "urn:vim25/6.7")]
        ServiceContent RetrieveServiceContent(ManagedObjectReference _this);

        [OperationContract(Action = "urn:vim25/6.7")]
        UserSession Login(ManagedObjectReference _this, string userName, string password, string locale);

        [OperationContract(Action = "urn:vim25/6.7")]
        UserSession LoginByToken(ManagedObjectReference _this, string locale);

        [OperationContract(Action = "urn:vim25/6.7")]
        void Logout(ManagedObjectReference _this);

        [OperationContract(Action = "urn:vim25/6.7")]
        DateTime CurrentTime(ManagedObjectReference _this);

        [OperationContract(Action = "urn:vim25/6.7")]
        RetrievePropertiesResponse RetrieveProperties(RetrievePropertiesRequest request);

        [OperationContract(Action = "urn:vim25/6.7")]
        RetrievePropertiesExResponse RetrievePropertiesEx(RetrievePropertiesExRequest request);

        [OperationContract(Action = "urn:vim25/6.7")]
        RetrieveResult ContinueRetrievePropertiesEx(ManagedObjectReference _this, string token);

        [OperationContract(Action = "urn:vim25/6.7")]
        ManagedObjectReference CreateFilter(ManagedObjectReference _this, PropertyFilterSpec spec, bool partialUpdates);

        [OperationContract(Action = "urn:vim25/6.7")]
        void DestroyPropertyFilter(ManagedObjectReference _this);

        [OperationContract(Action = "urn:vim25/6.7")]
        UpdateSet WaitForUpdatesEx(ManagedObjectReference _this, string version, WaitOptions options);

        [OperationContract(Action = "urn:vim25/6.7")]
        void CancelWaitForUpdates(ManagedObjectReference _this);

        [OperationContract(Action = "urn:vim25/6.7")]
        CreateContainerViewResponse CreateContainerView(CreateContainerViewRequest request);

        [OperationContract(Action = "urn:vim25/6.7")]
        void DestroyView(ManagedObjectReference _this);

        [OperationContract(Action = "urn:vim25/6.7")]
        ManagedObjectReference FindByUuid(ManagedObjectReference _this, ManagedObjectReference datacenter, string uuid, bool vmSearch, bool instanceUuid);

        [OperationContract(Action = "urn:vim25/6.7")]
        void CancelTask(ManagedObjectReference _this);

        [OperationContract(Action = "urn:vim25/6.7")]
        void RenameSnapshot(ManagedObjectReference _this, string name, string description);

        [OperationContract(Action = "urn:vim25/6.7")]
        void RefreshStorageInfo(ManagedObjectReference _this);

        [OperationContract(Action = "urn:vim25/6.7")]
        void Reload(ManagedObjectReference _this);

        [OperationContract(Action = "urn:vim25/6.7")]
        ManagedObjectReference Destroy_Task(ManagedObjectReference _this);

        [OperationContract(Action = "urn:vim25/6.7")]
        ManagedObjectReference Rename_Task(ManagedObjectReference _this, string newName);

        [OperationContract(Action = "urn:vim25/6.7")]
        ManagedObjectReference CreateFolder(ManagedObjectReference _this, string name);

        [OperationContract(Action = "urn:vim25/6.7")]
        ManagedObjectReference CreateVM_Task(ManagedObjectReference _this, VirtualMachineConfigSpec config, ManagedObjectReference pool, ManagedObjectReference host);

        [OperationContract(Action = "urn:vim25/6.7")]
        void UnregisterVM(ManagedObjectReference _this);

        [OperationContract(Action = "urn:vim25/6.7")]
        ManagedObjectReference PowerOnVM_Task(ManagedObjectReference _this, ManagedObjectReference host);

        [OperationContract(Action = "urn:vim25/6.7")]
        ManagedObjectReference PowerOffVM_Task(ManagedObjectReference _this);

        [OperationContract(Action = "urn:vim25/6.7")]
        void ShutdownGuest(ManagedObjectReference _this);

        [OperationContract(Action = "urn:vim25/6.7")]
        ManagedObjectReference ReconfigVM_Task(ManagedObjectReference _this, VirtualMachineConfigSpec spec);

        [OperationContract(Action = "urn:vim25/6.7")]
        ManagedObjectReference CreateSnapshot_Task(ManagedObjectReference _this, string name, string description, bool memory, bool quiesce);

        [OperationContract(Action = "urn:vim25/6.7")]
        ManagedObjectReference RemoveSnapshot_Task(ManagedObjectReference _this, bool removeChildren, bool consolidate);

        [OperationContract(Action = "urn:vim25/6.7")]
        ManagedObjectReference RevertToSnapshot_Task(ManagedObjectReference _this, ManagedObjectReference host, bool suppressPowerOn);

        [OperationContract(Action = "urn:vim25/6.7")]
        ManagedObjectReference RemoveAllSnapshots_Task(ManagedObjectReference _this, bool consolidate);

        [OperationContract(Action = "urn:vim25/6.7")]
        DiskChangeInfo QueryChangedDiskAreas(ManagedObjectReference _this, ManagedObjectReference snapshot, int deviceKey, long startOffset, string changeId);

        [OperationContract(Action = "urn:vim25/6.7")]
        ManagedObjectReference ExtendVirtualDisk_Task(ManagedObjectReference _this, string name, ManagedObjectReference datacenter, long newCapacityKb, bool eagerZero);

        [OperationContract(Action = "urn:vim25/6.7")]
        ManagedObjectReference EnterMaintenanceMode_Task(ManagedObjectReference _this, int timeout, bool evacuatePoweredOffVms, HostMaintenanceSpec maintenanceSpec);

        [OperationContract(Action = "urn:vim25/6.7")]
        ManagedObjectReference ExitMaintenanceMode_Task(ManagedObjectReference _this, int timeout);

        [OperationContract(Action = "urn:vim25/6.7")]
        ManagedObjectReference RebootHost_Task(ManagedObjectReference _this, bool force);

        [OperationContract(Action = "urn:vim25/6.7")]
        void AddInternetScsiStaticTargets(AddInternetScsiStaticTargetsRequest request);

        [OperationContract(Action = "urn:vim25/6.7")]
        void RemoveInternetScsiStaticTargets(RemoveInternetScsiStaticTargetsRequest request);

        [OperationContract(Action = "urn:vim25/6.7")]
        void RescanHba(ManagedObjectReference _this, string hbaDevice);

        [OperationContract(Action = "urn:vim25/6.7")]
        QueryBoundVnicsResponse QueryBoundVnics(QueryBoundVnicsRequest request);

        [OperationContract(Action = "urn:vim25/6.7")]
        string InitiateFileTransferToGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string guestFilePath, GuestFileAttributes fileAttributes, long fileSize, bool overwrite);

        [OperationContract(Action = "urn:vim25/6.7")]
        FileTransferInformation InitiateFileTransferFromGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string guestFilePath);

        [OperationContract(Action = "urn:vim25/6.7")]
        GuestListFileInfo ListFilesInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string filePath, int index, int maxResults, string matchPattern);

        [OperationContract(Action = "urn:vim25/6.7")]
        void MoveFileInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string srcFilePath, string dstFilePath, bool overwrite);

        [OperationContract(Action = "urn:vim25/6.7")]
        void DeleteFileInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string filePath);

        [OperationContract(Action = "urn:vim25/6.7")]
        void DeleteDirectoryInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string directoryPath, bool recursive);

        [OperationContract(Action = "urn:vim25/6.7")]
        string CreateTemporaryDirectoryInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string prefix, string suffix, string directoryPath);

        [OperationContract(Action = "urn:vim25/6.7")]
        long StartProgramInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, GuestProgramSpec spec);

        [OperationContract(Action = "urn:vim25/6.7")]
        ListProcessesInGuestResponse ListProcessesInGuest(ListProcessesInGuestRequest request);

        [OperationContract(Action = "urn:vim25/6.7")]
        ReadEnvironmentVariableInGuestResponse ReadEnvironmentVariableInGuest(ReadEnvironmentVariableInGuestRequest request);
    }
}
