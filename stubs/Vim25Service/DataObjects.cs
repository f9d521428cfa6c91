// Stand-in for the vSphere API binding (Vim25Service): the data objects the product reads and sends.
namespace Vim25Api
{
    [System.Serializable]
    public class DynamicData
    {
    }

    [System.Serializable]
    public class DynamicProperty
    {
        public string name { get; set; }
        public object val { get; set; }
    }

    [System.Serializable]
    public class ObjectContent : DynamicData
    {
        public ManagedObjectReference obj { get; set; }
        public DynamicProperty[] propSet { get; set; }
    }

    [System.Serializable]
    public class SelectionSpec : DynamicData
    {
        public string name { get; set; }
    }

    [System.Serializable]
    public class TraversalSpec : SelectionSpec
    {
        public string type { get; set; }
        public string path { get; set; }
        public bool skip { get; set; }
        public SelectionSpec[] selectSet { get; set; }
    }

    [System.Serializable]
    public class ObjectSpec : DynamicData
    {
        public ManagedObjectReference obj { get; set; }
        public bool skip { get; set; }
        public SelectionSpec[] selectSet { get; set; }
    }

    [System.Serializable]
    public class PropertySpec : DynamicData
    {
        public string type { get; set; }
        public bool all { get; set; }
        public string[] pathSet { get; set; }
    }

    [System.Serializable]
    public class PropertyFilterSpec : DynamicData
    {
        public PropertySpec[] propSet { get; set; }
        public ObjectSpec[] objectSet { get; set; }
    }

    [System.Serializable]
    public class RetrieveOptions : DynamicData
    {
        public int maxObjects { get; set; }
        public bool maxObjectsSpecified { get; set; }
    }

    [System.Serializable]
    public class RetrieveResult : DynamicData
    {
        public string token { get; set; }
        public ObjectContent[] objects { get; set; }
    }

    [System.Serializable]
    public class WaitOptions : DynamicData
    {
    }

    [System.Serializable]
    public class UpdateSet : DynamicData
    {
    }

    [System.Serializable]
    public class ServiceContent : DynamicData
    {
        public AboutInfo about { get; set; }
        public ManagedObjectReference rootFolder { get; set; }
        public ManagedObjectReference propertyCollector { get; set; }
        public ManagedObjectReference viewManager { get; set; }
        public ManagedObjectReference sessionManager { get; set; }
        public ManagedObjectReference licenseManager { get; set; }
        public ManagedObjectReference guestOperationsManager { get; set; }
        public ManagedObjectReference searchIndex { get; set; }
        public ManagedObjectReference virtualDiskManager { get; set; }
        public ManagedObjectReference fileManager { get; set; }
    }

    [System.Serializable]
    public class Capability : DynamicData
    {
    }

    [System.Serializable]
    public class AboutInfo : DynamicData
    {
        public string name { get; set; }
        public string fullName { get; set; }
        public string vendor { get; set; }
        public string version { get; set; }
        public string build { get; set; }
        public string apiType { get; set; }
        public string apiVersion { get; set; }
        public string instanceUuid { get; set; }
    }

    [System.Serializable]
    public class UserSession : DynamicData
    {
    }

    [System.Serializable]
    public class AlarmState : DynamicData
    {
    }

    [System.Serializable]
    public class CustomFieldValue : DynamicData
    {
    }

    [System.Serializable]
    public class CustomFieldDef : DynamicData
    {
    }

    [System.Serializable]
    public class Event : DynamicData
    {
    }

    [System.Serializable]
    public class Permission : DynamicData
    {
    }

    [System.Serializable]
    public class Tag : DynamicData
    {
    }

    [System.Serializable]
    public class TaskInfo : DynamicData
    {
    }

    [System.Serializable]
    public class LocalizedMethodFault : DynamicData
    {
        public MethodFault fault { get; set; }
        public string localizedMessage { get; set; }
    }

    [System.Serializable]
    public class OptionValue : DynamicData
    {
        public string key { get; set; }
        public object value { get; set; }
    }

    [System.Serializable]
    public class GuestAuthentication : DynamicData
    {
        public bool interactiveSession { get; set; }
    }

    [System.Serializable]
    public class NamePasswordAuthentication : GuestAuthentication
    {
        public string username { get; set; }
        public string password { get; set; }
    }

    [System.Serializable]
    public class GuestInfo : DynamicData
    {
        public VirtualMachineToolsStatus toolsStatus { get; set; }
        public string toolsRunningStatus { get; set; }
        public string guestFamily { get; set; }
        public string guestId { get; set; }
        public string hostName { get; set; }
        public string ipAddress { get; set; }
    }

    [System.Serializable]
    public class HostCapability : DynamicData
    {
    }

    [System.Serializable]
    public class HostConfigInfo : DynamicData
    {
    }

    [System.Serializable]
    public class HostConfigManager : DynamicData
    {
        public ManagedObjectReference storageSystem { get; set; }
        public ManagedObjectReference networkSystem { get; set; }
        public ManagedObjectReference iscsiManager { get; set; }
    }

    [System.Serializable]
    public class HostConfigSummary : DynamicData
    {
        public string name { get; set; }
        public int port { get; set; }
        public string sslThumbprint { get; set; }
    }

    [System.Serializable]
    public class HostDnsConfig : DynamicData
    {
    }

    [System.Serializable]
    public class HostHardwareInfo : DynamicData
    {
    }

    [System.Serializable]
    public class HostHostBusAdapter : DynamicData
    {
        public string key { get; set; }
        public string device { get; set; }
        public int bus { get; set; }
        public string status { get; set; }
        public string model { get; set; }
        public string driver { get; set; }
    }

    [System.Serializable]
    public class HostInternetScsiHba : HostHostBusAdapter
    {
        public HostInternetScsiHbaNetworkBindingSupportType networkBindingSupport { get; set; }
        public bool networkBindingSupportSpecified { get; set; }
        public string iScsiName { get; set; }
        public HostInternetScsiHbaStaticTarget[] configuredStaticTarget { get; set; }
    }

    [System.Serializable]
    public class HostInternetScsiHbaStaticTarget : DynamicData
    {
        public string address { get; set; }
        public int port { get; set; }
        public bool portSpecified { get; set; }
        public string iScsiName { get; set; }
        public HostInternetScsiHbaAuthenticationProperties authenticationProperties { get; set; }
    }

    [System.Serializable]
    public class HostInternetScsiHbaAuthenticationProperties : DynamicData
    {
        public bool chapAuthEnabled { get; set; }
        public bool chapInherited { get; set; }
        public bool chapInheritedSpecified { get; set; }
        public bool mutualChapInherited { get; set; }
        public bool mutualChapInheritedSpecified { get; set; }
    }

    [System.Serializable]
    public class HostTargetTransport : DynamicData
    {
    }

    [System.Serializable]
    public class HostInternetScsiTargetTransport : HostTargetTransport
    {
        public string iScsiName { get; set; }
        public string[] address { get; set; }
    }

    [System.Serializable]
    public class HostIpConfig : DynamicData
    {
        public string ipAddress { get; set; }
        public string subnetMask { get; set; }
    }

    [System.Serializable]
    public class HostIpRouteConfig : DynamicData
    {
    }

    [System.Serializable]
    public class HostLicensableResourceInfo : DynamicData
    {
    }

    [System.Serializable]
    public class HostListSummary : DynamicData
    {
        public ManagedObjectReference host { get; set; }
        public HostConfigSummary config { get; set; }
        public HostRuntimeInfo runtime { get; set; }
        public string managementServerIp { get; set; }
    }

    [System.Serializable]
    public class HostMaintenanceSpec : DynamicData
    {
    }

    [System.Serializable]
    public class HostNetCapabilities : DynamicData
    {
    }

    [System.Serializable]
    public class HostNetOffloadCapabilities : DynamicData
    {
    }

    [System.Serializable]
    public class HostNetworkConfig : DynamicData
    {
        public HostVirtualNicConfig[] vnic { get; set; }
    }

    [System.Serializable]
    public class HostNetworkInfo : DynamicData
    {
    }

    [System.Serializable]
    public class HostRuntimeInfo : DynamicData
    {
        public HostSystemConnectionState connectionState { get; set; }
        public HostSystemPowerState powerState { get; set; }
        public bool inMaintenanceMode { get; set; }
    }

    [System.Serializable]
    public class HostScsiTopologyInterface : DynamicData
    {
        public string key { get; set; }
        public string adapter { get; set; }
        public HostScsiTopologyTarget[] target { get; set; }
    }

    [System.Serializable]
    public class HostScsiTopologyTarget : DynamicData
    {
        public string key { get; set; }
        public HostScsiTopologyLun[] lun { get; set; }
        public HostTargetTransport transport { get; set; }
    }

    [System.Serializable]
    public class HostStorageDeviceInfo : DynamicData
    {
        public HostHostBusAdapter[] hostBusAdapter { get; set; }
        public ScsiLun[] scsiLun { get; set; }
        public HostScsiTopology scsiTopology { get; set; }
    }

    [System.Serializable]
    public class HostSystemResourceInfo : DynamicData
    {
    }

    [System.Serializable]
    public class IscsiPortInfo : DynamicData
    {
        public HostVirtualNic vnic { get; set; }
        public PhysicalNic pnic { get; set; }
    }

    [System.Serializable]
    public class PhysicalNic : DynamicData
    {
        public string key { get; set; }
        public string device { get; set; }
        public string mac { get; set; }
    }

    [System.Serializable]
    public class NetworkSummary : DynamicData
    {
    }

    [System.Serializable]
    public class ResourceConfigSpec : DynamicData
    {
    }

    [System.Serializable]
    public class ResourcePoolRuntimeInfo : DynamicData
    {
    }

    [System.Serializable]
    public class ResourcePoolSummary : DynamicData
    {
    }

    [System.Serializable]
    public class ClusterActionHistory : DynamicData
    {
    }

    [System.Serializable]
    public class ClusterConfigInfo : DynamicData
    {
    }

    [System.Serializable]
    public class ClusterDrsFaults : DynamicData
    {
    }

    [System.Serializable]
    public class ClusterDrsMigration : DynamicData
    {
    }

    [System.Serializable]
    public class ClusterDrsRecommendation : DynamicData
    {
    }

    [System.Serializable]
    public class ClusterRecommendation : DynamicData
    {
    }

    [System.Serializable]
    public class ComputeResourceConfigInfo : DynamicData
    {
    }

    [System.Serializable]
    public class ComputeResourceSummary : DynamicData
    {
    }

    [System.Serializable]
    public class DVPortgroupConfigInfo : DynamicData
    {
    }

    [System.Serializable]
    public class DVSCapability : DynamicData
    {
    }

    [System.Serializable]
    public class DVSConfigInfo : DynamicData
    {
    }

    [System.Serializable]
    public class DVSNetworkResourcePool : DynamicData
    {
    }

    [System.Serializable]
    public class DVSRuntimeInfo : DynamicData
    {
    }

    [System.Serializable]
    public class DVSSummary : DynamicData
    {
    }

    [System.Serializable]
    public class DatacenterConfigInfo : DynamicData
    {
    }

    [System.Serializable]
    public class DatastoreCapability : DynamicData
    {
    }

    [System.Serializable]
    public class DatastoreHostMount : DynamicData
    {
        public ManagedObjectReference key { get; set; }
    }

    [System.Serializable]
    public class DatastoreInfo : DynamicData
    {
    }

    [System.Serializable]
    public class DatastoreSummary : DynamicData
    {
        public string name { get; set; }
    }

    [System.Serializable]
    public class StorageIORMInfo : DynamicData
    {
    }

    [System.Serializable]
    public class StoragePodSummary : DynamicData
    {
    }

    [System.Serializable]
    public class PodStorageDrsEntry : DynamicData
    {
    }

    [System.Serializable]
    public class VAppConfigInfo : DynamicData
    {
    }

    [System.Serializable]
    public class VirtualAppLinkInfo : DynamicData
    {
    }

    [System.Serializable]
    public class VirtualDevice : DynamicData
    {
        public int key { get; set; }
        public Description deviceInfo { get; set; }
        public VirtualDeviceBackingInfo backing { get; set; }
        public VirtualDeviceConnectInfo connectable { get; set; }
        public int controllerKey { get; set; }
        public bool controllerKeySpecified { get; set; }
        public int unitNumber { get; set; }
        public bool unitNumberSpecified { get; set; }
    }

    [System.Serializable]
    public class VirtualDeviceBackingInfo : DynamicData
    {
    }

    [System.Serializable]
    public class VirtualDeviceFileBackingInfo : VirtualDeviceBackingInfo
    {
        public string fileName { get; set; }
        public ManagedObjectReference datastore { get; set; }
    }

    [System.Serializable]
    public class VirtualDisk : VirtualDevice
    {
        public long capacityInKB { get; set; }
        public long capacityInBytes { get; set; }
        public bool capacityInBytesSpecified { get; set; }
        public SharesInfo shares { get; set; }
        public StorageIOAllocationInfo storageIOAllocation { get; set; }
        public string diskObjectId { get; set; }
    }

    [System.Serializable]
    public class VirtualDiskFlatVer2BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string contentId { get; set; }
        public VirtualDiskFlatVer2BackingInfo parent { get; set; }
        public string diskMode { get; set; }
        public bool split { get; set; }
        public bool splitSpecified { get; set; }
        public bool writeThrough { get; set; }
        public bool writeThroughSpecified { get; set; }
        public bool thinProvisioned { get; set; }
        public bool thinProvisionedSpecified { get; set; }
        public bool eagerlyScrub { get; set; }
        public bool eagerlyScrubSpecified { get; set; }
        public string uuid { get; set; }
        public string changeId { get; set; }
    }

    [System.Serializable]
    public class VirtualDiskRawDiskMappingVer1BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string lunUuid { get; set; }
        public string deviceName { get; set; }
        public string contentId { get; set; }
        public string compatibilityMode { get; set; }
        public string diskMode { get; set; }
        public string uuid { get; set; }
        public string changeId { get; set; }
    }

    [System.Serializable]
    public class VirtualDiskSeSparseBackingInfo : VirtualDeviceFileBackingInfo
    {
        public string contentId { get; set; }
        public VirtualDiskSeSparseBackingInfo parent { get; set; }
        public string diskMode { get; set; }
        public string uuid { get; set; }
        public string changeId { get; set; }
    }

    [System.Serializable]
    public class VirtualEthernetCard : VirtualDevice
    {
        public string addressType { get; set; }
    }

    [System.Serializable]
    public class VirtualMachineCapability : DynamicData
    {
        public bool quiescedSnapshotsSupported { get; set; }
        public bool quiescedSnapshotsSupportedSpecified { get; set; }
        public bool changeTrackingSupported { get; set; }
        public bool changeTrackingSupportedSpecified { get; set; }
    }

    [System.Serializable]
    public class VirtualMachineConfigInfo : DynamicData
    {
        public string changeVersion { get; set; }
        public VirtualMachineConsolePreferences consolePreferences { get; set; }
        public VirtualMachineAffinityInfo cpuAffinity { get; set; }
        public HostCpuIdInfo[] cpuFeatureMask { get; set; }
        public VirtualMachineDefaultPowerOpInfo defaultPowerOps { get; set; }
        public FaultToleranceConfigInfo ftInfo { get; set; }
        public bool guestAutoLockEnabled { get; set; }
        public CryptoKeyId keyId { get; set; }
        public ManagedByInfo managedBy { get; set; }
        public VirtualMachineAffinityInfo memoryAffinity { get; set; }
        public VirtualMachineNetworkShaperInfo networkShaper { get; set; }
        public short npivDesiredNodeWwns { get; set; }
        public short npivDesiredPortWwns { get; set; }
        public long[] npivNodeWorldWideName { get; set; }
        public bool npivOnNonRdmDisks { get; set; }
        public long[] npivPortWorldWideName { get; set; }
        public string npivWorldWideNameType { get; set; }
        public string locationId { get; set; }
        public string annotation { get; set; }
        public VirtualMachineBootOptions bootOptions { get; set; }
        public bool changeTrackingEnabled { get; set; }
        public bool changeTrackingEnabledSpecified { get; set; }
        public ResourceAllocationInfo cpuAllocation { get; set; }
        public bool cpuHotAddEnabled { get; set; }
        public bool cpuHotAddEnabledSpecified { get; set; }
        public bool cpuHotRemoveEnabled { get; set; }
        public bool cpuHotRemoveEnabledSpecified { get; set; }
        public OptionValue[] extraConfig { get; set; }
        public VirtualMachineFileInfo files { get; set; }
        public string firmware { get; set; }
        public VirtualMachineFlagInfo flags { get; set; }
        public VirtualMachineForkConfigInfo forkConfigInfo { get; set; }
        public string guestId { get; set; }
        public VirtualHardware hardware { get; set; }
        public LatencySensitivity latencySensitivity { get; set; }
        public int maxMksConnections { get; set; }
        public bool maxMksConnectionsSpecified { get; set; }
        public ResourceAllocationInfo memoryAllocation { get; set; }
        public bool memoryHotAddEnabled { get; set; }
        public bool memoryHotAddEnabledSpecified { get; set; }
        public bool memoryReservationLockedToMax { get; set; }
        public bool memoryReservationLockedToMaxSpecified { get; set; }
        public bool messageBusTunnelEnabled { get; set; }
        public bool messageBusTunnelEnabledSpecified { get; set; }
        public System.DateTime modified { get; set; }
        public string name { get; set; }
        public bool nestedHVEnabled { get; set; }
        public bool nestedHVEnabledSpecified { get; set; }
        public bool npivTemporaryDisabled { get; set; }
        public bool npivTemporaryDisabledSpecified { get; set; }
        public ScheduledHardwareUpgradeInfo scheduledHardwareUpgradeInfo { get; set; }
        public string swapPlacement { get; set; }
        public ToolsConfigInfo tools { get; set; }
        public string uuid { get; set; }
        public string instanceUuid { get; set; }
        public bool vAssertsEnabled { get; set; }
        public bool vAssertsEnabledSpecified { get; set; }
        public bool vPMCEnabled { get; set; }
        public bool vPMCEnabledSpecified { get; set; }
        public string version { get; set; }
        public bool template { get; set; }
    }

    [System.Serializable]
    public class VirtualMachineConfigSpec : DynamicData
    {
        public string changeVersion { get; set; }
        public VirtualMachineConsolePreferences consolePreferences { get; set; }
        public VirtualMachineAffinityInfo cpuAffinity { get; set; }
        public VirtualMachineCpuIdInfoSpec[] cpuFeatureMask { get; set; }
        public CryptoSpec crypto { get; set; }
        public FaultToleranceConfigInfo ftInfo { get; set; }
        public bool guestAutoLockEnabled { get; set; }
        public bool guestAutoLockEnabledSpecified { get; set; }
        public string locationId { get; set; }
        public ManagedByInfo managedBy { get; set; }
        public VirtualMachineAffinityInfo memoryAffinity { get; set; }
        public VirtualMachineNetworkShaperInfo networkShaper { get; set; }
        public short npivDesiredNodeWwns { get; set; }
        public bool npivDesiredNodeWwnsSpecified { get; set; }
        public short npivDesiredPortWwns { get; set; }
        public bool npivDesiredPortWwnsSpecified { get; set; }
        public long[] npivNodeWorldWideName { get; set; }
        public bool npivOnNonRdmDisks { get; set; }
        public bool npivOnNonRdmDisksSpecified { get; set; }
        public long[] npivPortWorldWideName { get; set; }
        public bool npivTemporaryDisabled { get; set; }
        public bool npivTemporaryDisabledSpecified { get; set; }
        public string npivWorldWideNameType { get; set; }
        public VirtualMachineDefaultPowerOpInfo powerOpInfo { get; set; }
        public string annotation { get; set; }
        public VirtualMachineBootOptions bootOptions { get; set; }
        public bool cpuHotAddEnabled { get; set; }
        public bool cpuHotAddEnabledSpecified { get; set; }
        public bool cpuHotRemoveEnabled { get; set; }
        public bool cpuHotRemoveEnabledSpecified { get; set; }
        public bool memoryHotAddEnabled { get; set; }
        public bool memoryHotAddEnabledSpecified { get; set; }
        public string instanceUuid { get; set; }
        public bool vAssertsEnabled { get; set; }
        public bool vAssertsEnabledSpecified { get; set; }
        public bool virtualICH7MPresent { get; set; }
        public bool virtualICH7MPresentSpecified { get; set; }
        public bool virtualSMCPresent { get; set; }
        public bool virtualSMCPresentSpecified { get; set; }
        public int maxMksConnections { get; set; }
        public bool maxMksConnectionsSpecified { get; set; }
        public bool memoryReservationLockedToMax { get; set; }
        public bool memoryReservationLockedToMaxSpecified { get; set; }
        public bool nestedHVEnabled { get; set; }
        public bool nestedHVEnabledSpecified { get; set; }
        public ScheduledHardwareUpgradeInfo scheduledHardwareUpgradeInfo { get; set; }
        public bool vPMCEnabled { get; set; }
        public bool vPMCEnabledSpecified { get; set; }
        public string name { get; set; }
        public string version { get; set; }
        public string uuid { get; set; }
        public string guestId { get; set; }
        public string firmware { get; set; }
        public VirtualMachineFileInfo files { get; set; }
        public ToolsConfigInfo tools { get; set; }
        public VirtualMachineFlagInfo flags { get; set; }
        public int numCPUs { get; set; }
        public bool numCPUsSpecified { get; set; }
        public int numCoresPerSocket { get; set; }
        public bool numCoresPerSocketSpecified { get; set; }
        public long memoryMB { get; set; }
        public bool memoryMBSpecified { get; set; }
        public bool changeTrackingEnabled { get; set; }
        public bool changeTrackingEnabledSpecified { get; set; }
        public ResourceAllocationInfo cpuAllocation { get; set; }
        public ResourceAllocationInfo memoryAllocation { get; set; }
        public OptionValue[] extraConfig { get; set; }
        public VirtualDeviceConfigSpec[] deviceChange { get; set; }
        public string swapPlacement { get; set; }
        public LatencySensitivity latencySensitivity { get; set; }
    }

    [System.Serializable]
    public class VirtualMachineFileLayoutEx : DynamicData
    {
        public VirtualMachineFileLayoutExFileInfo[] file { get; set; }
        public VirtualMachineFileLayoutExSnapshotLayout[] snapshot { get; set; }
        public System.DateTime timestamp { get; set; }
    }

    [System.Serializable]
    public class VirtualMachineRuntimeInfo : DynamicData
    {
        public ManagedObjectReference host { get; set; }
        public VirtualMachineConnectionState connectionState { get; set; }
        public VirtualMachinePowerState powerState { get; set; }
    }

    [System.Serializable]
    public class VirtualMachineSnapshotInfo : DynamicData
    {
        public ManagedObjectReference currentSnapshot { get; set; }
        public VirtualMachineSnapshotTree[] rootSnapshotList { get; set; }
    }

    [System.Serializable]
    public class VirtualMachineSnapshotTree : DynamicData
    {
        public ManagedObjectReference snapshot { get; set; }
        public ManagedObjectReference vm { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public int id { get; set; }
        public System.DateTime createTime { get; set; }
        public VirtualMachinePowerState state { get; set; }
        public bool quiesced { get; set; }
        public VirtualMachineSnapshotTree[] childSnapshotList { get; set; }
    }

    [System.Serializable]
    public class VirtualMachineStorageInfo : DynamicData
    {
    }

    [System.Serializable]
    public class VirtualMachineSummary : DynamicData
    {
    }

    [System.Serializable]
    public class MethodFault : DynamicData
    {
        public LocalizableMessage[] faultMessage { get; set; }
    }

    [System.Serializable]
    public class VimFault : MethodFault
    {
    }

    [System.Serializable]
    public class DiskChangeInfo : DynamicData
    {
        public long startOffset { get; set; }
        public long length { get; set; }
        public DiskChangeExtent[] changedArea { get; set; }
    }

    [System.Serializable]
    public class GuestFileAttributes : DynamicData
    {
    }

    [System.Serializable]
    public class GuestWindowsFileAttributes : GuestFileAttributes
    {
    }

    [System.Serializable]
    public class FileTransferInformation : DynamicData
    {
        public GuestFileAttributes attributes { get; set; }
        public long size { get; set; }
        public string url { get; set; }
    }

    [System.Serializable]
    public class GuestListFileInfo : DynamicData
    {
        public GuestFileInfo[] files { get; set; }
        public int remaining { get; set; }
    }

    [System.Serializable]
    public class GuestProgramSpec : DynamicData
    {
        public string programPath { get; set; }
        public string arguments { get; set; }
        public string workingDirectory { get; set; }
    }

    [System.Serializable]
    public class GuestProcessInfo : DynamicData
    {
        public string name { get; set; }
        public long pid { get; set; }
        public string owner { get; set; }
        public System.DateTime startTime { get; set; }
        public System.DateTime endTime { get; set; }
        public int exitCode { get; set; }
        public bool exitCodeSpecified { get; set; }
    }

    [System.Serializable]
    public class Description : DynamicData
    {
        public string label { get; set; }
        public string summary { get; set; }
    }

    [System.Serializable]
    public class DiskChangeExtent : DynamicData
    {
        public long start { get; set; }
        public long length { get; set; }
    }

    [System.Serializable]
    public class GuestFileInfo : DynamicData
    {
        public string path { get; set; }
        public string type { get; set; }
        public long size { get; set; }
    }

    [System.Serializable]
    public class ScsiLun : DynamicData
    {
        public string deviceName { get; set; }
        public string displayName { get; set; }
        public string key { get; set; }
        public string uuid { get; set; }
    }

    [System.Serializable]
    public class HostScsiTopology : DynamicData
    {
        public HostScsiTopologyInterface[] adapter { get; set; }
    }

    [System.Serializable]
    public class SharesInfo : DynamicData
    {
        public int shares { get; set; }
        public SharesLevel level { get; set; }
    }

    [System.Serializable]
    public class StorageIOAllocationInfo : DynamicData
    {
        public long limit { get; set; }
        public bool limitSpecified { get; set; }
        public SharesInfo shares { get; set; }
        public long reservation { get; set; }
        public bool reservationSpecified { get; set; }
    }

    [System.Serializable]
    public class ResourceAllocationInfo : DynamicData
    {
        public long overheadLimit { get; set; }
        public bool overheadLimitSpecified { get; set; }
        public long reservation { get; set; }
        public bool reservationSpecified { get; set; }
        public bool expandableReservation { get; set; }
        public bool expandableReservationSpecified { get; set; }
        public long limit { get; set; }
        public bool limitSpecified { get; set; }
        public SharesInfo shares { get; set; }
    }

    [System.Serializable]
    public class LatencySensitivity : DynamicData
    {
        public LatencySensitivitySensitivityLevel level { get; set; }
        public int sensitivity { get; set; }
    }

    [System.Serializable]
    public class ScheduledHardwareUpgradeInfo : DynamicData
    {
        public string scheduledHardwareUpgradeStatus { get; set; }
        public string upgradePolicy { get; set; }
    }

    [System.Serializable]
    public class ToolsConfigInfo : DynamicData
    {
        public int toolsVersion { get; set; }
        public bool toolsVersionSpecified { get; set; }
        public bool afterPowerOn { get; set; }
        public bool afterPowerOnSpecified { get; set; }
        public bool afterResume { get; set; }
        public bool afterResumeSpecified { get; set; }
        public bool beforeGuestStandby { get; set; }
        public bool beforeGuestStandbySpecified { get; set; }
        public bool beforeGuestShutdown { get; set; }
        public bool beforeGuestShutdownSpecified { get; set; }
        public string toolsUpgradePolicy { get; set; }
        public bool syncTimeWithHost { get; set; }
        public bool syncTimeWithHostSpecified { get; set; }
    }

    [System.Serializable]
    public class VirtualMachineFileInfo : DynamicData
    {
        public string vmPathName { get; set; }
        public string snapshotDirectory { get; set; }
        public string suspendDirectory { get; set; }
        public string logDirectory { get; set; }
    }

    [System.Serializable]
    public class VirtualMachineFlagInfo : DynamicData
    {
        public bool diskUuidEnabled { get; set; }
        public bool diskUuidEnabledSpecified { get; set; }
        public string faultToleranceType { get; set; }
        public string htSharing { get; set; }
        public bool recordReplayEnabled { get; set; }
        public bool recordReplayEnabledSpecified { get; set; }
        public bool snapshotDisabled { get; set; }
        public bool snapshotDisabledSpecified { get; set; }
        public bool snapshotLocked { get; set; }
        public bool snapshotLockedSpecified { get; set; }
        public bool disableAcceleration { get; set; }
        public bool disableAccelerationSpecified { get; set; }
        public bool enableLogging { get; set; }
        public bool enableLoggingSpecified { get; set; }
        public bool useToe { get; set; }
        public bool useToeSpecified { get; set; }
        public bool runWithDebugInfo { get; set; }
        public bool runWithDebugInfoSpecified { get; set; }
        public string monitorType { get; set; }
        public string virtualMmuUsage { get; set; }
        public string virtualExecUsage { get; set; }
        public string snapshotPowerOffBehavior { get; set; }
    }

    [System.Serializable]
    public class VirtualMachineForkConfigInfo : DynamicData
    {
        public bool parentEnabled { get; set; }
        public bool parentEnabledSpecified { get; set; }
        public string childType { get; set; }
    }

    [System.Serializable]
    public class VirtualHardware : DynamicData
    {
        public int numCPU { get; set; }
        public int numCoresPerSocket { get; set; }
        public bool numCoresPerSocketSpecified { get; set; }
        public int memoryMB { get; set; }
        public bool virtualICH7MPresent { get; set; }
        public bool virtualICH7MPresentSpecified { get; set; }
        public bool virtualSMCPresent { get; set; }
        public bool virtualSMCPresentSpecified { get; set; }
        public VirtualDevice[] device { get; set; }
    }

    [System.Serializable]
    public class VirtualDeviceConnectInfo : DynamicData
    {
        public string migrateConnect { get; set; }
        public bool startConnected { get; set; }
        public bool allowGuestControl { get; set; }
        public bool connected { get; set; }
        public string status { get; set; }
    }

    [System.Serializable]
    public class VirtualDeviceConfigSpec : DynamicData
    {
        public VirtualDeviceConfigSpecOperation operation { get; set; }
        public bool operationSpecified { get; set; }
        public VirtualDeviceConfigSpecFileOperation fileOperation { get; set; }
        public bool fileOperationSpecified { get; set; }
        public VirtualDevice device { get; set; }
    }

    [System.Serializable]
    public class VirtualController : VirtualDevice
    {
        public int busNumber { get; set; }
        public int[] device { get; set; }
    }

    [System.Serializable]
    public class VirtualIDEController : VirtualController
    {
    }

    [System.Serializable]
    public class VirtualPCIController : VirtualController
    {
    }

    [System.Serializable]
    public class VirtualPS2Controller : VirtualController
    {
    }

    [System.Serializable]
    public class VirtualSIOController : VirtualController
    {
    }

    [System.Serializable]
    public class VirtualSCSIController : VirtualController
    {
        public bool hotAddRemove { get; set; }
        public bool hotAddRemoveSpecified { get; set; }
        public VirtualSCSISharing sharedBus { get; set; }
        public int scsiCtlrUnitNumber { get; set; }
        public bool scsiCtlrUnitNumberSpecified { get; set; }
    }

    [System.Serializable]
    public class VirtualLsiLogicSASController : VirtualSCSIController
    {
    }

    [System.Serializable]
    public class VirtualAHCIController : VirtualController
    {
    }

    [System.Serializable]
    public class VirtualKeyboard : VirtualDevice
    {
    }

    [System.Serializable]
    public class VirtualPointingDevice : VirtualDevice
    {
    }

    [System.Serializable]
    public class VirtualDeviceDeviceBackingInfo : VirtualDeviceBackingInfo
    {
        public string deviceName { get; set; }
        public bool useAutoDetect { get; set; }
        public bool useAutoDetectSpecified { get; set; }
    }

    [System.Serializable]
    public class VirtualPointingDeviceDeviceBackingInfo : VirtualDeviceDeviceBackingInfo
    {
        public string hostPointingDevice { get; set; }
    }

    [System.Serializable]
    public class VirtualMachineVideoCard : VirtualDevice
    {
        public long graphicsMemorySizeInKB { get; set; }
        public bool graphicsMemorySizeInKBSpecified { get; set; }
        public string use3dRenderer { get; set; }
        public long videoRamSizeInKB { get; set; }
        public bool videoRamSizeInKBSpecified { get; set; }
        public int numDisplays { get; set; }
        public bool numDisplaysSpecified { get; set; }
        public bool useAutoDetect { get; set; }
        public bool useAutoDetectSpecified { get; set; }
        public bool enable3DSupport { get; set; }
        public bool enable3DSupportSpecified { get; set; }
    }

    [System.Serializable]
    public class VirtualMachineVMCIDevice : VirtualDevice
    {
        public bool filterEnable { get; set; }
        public bool filterEnableSpecified { get; set; }
        public long id { get; set; }
        public bool idSpecified { get; set; }
        public bool allowUnrestrictedCommunication { get; set; }
        public bool allowUnrestrictedCommunicationSpecified { get; set; }
    }

    [System.Serializable]
    public class VirtualVmxnet : VirtualEthernetCard
    {
    }

    [System.Serializable]
    public class VirtualVmxnet3 : VirtualVmxnet
    {
    }

    [System.Serializable]
    public class VirtualEthernetCardNetworkBackingInfo : VirtualDeviceDeviceBackingInfo
    {
        public ManagedObjectReference network { get; set; }
    }

    [System.Serializable]
    public class LicenseManagerLicenseInfo : DynamicData
    {
        public string licenseKey { get; set; }
        public string editionKey { get; set; }
        public string name { get; set; }
        public int total { get; set; }
        public int used { get; set; }
    }

    [System.Serializable]
    public class LocalizableMessage : DynamicData
    {
        public string key { get; set; }
        public string message { get; set; }
    }

    [System.Serializable]
    public class VirtualMachineFileLayoutExFileInfo : DynamicData
    {
        public int key { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public long size { get; set; }
    }

    [System.Serializable]
    public class VirtualMachineFileLayoutExSnapshotLayout : DynamicData
    {
        public ManagedObjectReference key { get; set; }
        public int dataKey { get; set; }
    }

    [System.Serializable]
    public class VirtualMachineBootOptions : DynamicData
    {
    }

    [System.Serializable]
    public class VirtualCdrom : VirtualDevice
    {
    }

    [System.Serializable]
    public class VirtualDeviceRemoteDeviceBackingInfo : VirtualDeviceBackingInfo
    {
        public string deviceName { get; set; }
        public bool useAutoDetect { get; set; }
        public bool useAutoDetectSpecified { get; set; }
    }

    [System.Serializable]
    public class VirtualCdromRemoteAtapiBackingInfo : VirtualDeviceRemoteDeviceBackingInfo
    {
    }

    [System.Serializable]
    public class DistributedVirtualSwitchPortConnection : DynamicData
    {
        public string switchUuid { get; set; }
        public string portgroupKey { get; set; }
        public string portKey { get; set; }
        public int connectionCookie { get; set; }
        public bool connectionCookieSpecified { get; set; }
    }

    [System.Serializable]
    public class VirtualEthernetCardDistributedVirtualPortBackingInfo : VirtualDeviceBackingInfo
    {
        public DistributedVirtualSwitchPortConnection port { get; set; }
    }

    [System.Serializable]
    public class HostScsiTopologyLun : DynamicData
    {
        public string key { get; set; }
        public int lun { get; set; }
        public string scsiLun { get; set; }
    }

    [System.Serializable]
    public class HostVirtualNic : DynamicData
    {
        public string device { get; set; }
        public string key { get; set; }
        public string portgroup { get; set; }
        public HostVirtualNicSpec spec { get; set; }
    }

    [System.Serializable]
    public class HostVirtualNicSpec : DynamicData
    {
        public DistributedVirtualSwitchPortConnection distributedVirtualPort { get; set; }
        public HostIpConfig ip { get; set; }
        public string mac { get; set; }
    }

    [System.Serializable]
    public class HostVirtualNicConfig : DynamicData
    {
        public string device { get; set; }
        public string portgroup { get; set; }
        public HostVirtualNicSpec spec { get; set; }
    }

    [System.Serializable]
    public class HostCpuIdInfo : DynamicData
    {
        public int level { get; set; }
        public string vendor { get; set; }
    }

    [System.Serializable]
    public class ArrayUpdateSpec : DynamicData
    {
        public ArrayUpdateOperation operation { get; set; }
    }

    [System.Serializable]
    public class VirtualMachineCpuIdInfoSpec : ArrayUpdateSpec
    {
        public HostCpuIdInfo info { get; set; }
    }

    [System.Serializable]
    public class CryptoKeyId : DynamicData
    {
        public string keyId { get; set; }
    }

    [System.Serializable]
    public class CryptoSpec : DynamicData
    {
    }

    [System.Serializable]
    public class CryptoSpecEncrypt : CryptoSpec
    {
        public CryptoKeyId cryptoKeyId { get; set; }
    }

    [System.Serializable]
    public class VirtualMachineConsolePreferences : DynamicData
    {
    }

    [System.Serializable]
    public class VirtualMachineAffinityInfo : DynamicData
    {
    }

    [System.Serializable]
    public class VirtualMachineDefaultPowerOpInfo : DynamicData
    {
    }

    [System.Serializable]
    public class FaultToleranceConfigInfo : DynamicData
    {
        public int role { get; set; }
        public string[] configPaths { get; set; }
    }

    [System.Serializable]
    public class ManagedByInfo : DynamicData
    {
        public string type { get; set; }
    }

    [System.Serializable]
    public class VirtualMachineNetworkShaperInfo : DynamicData
    {
        public bool enabled { get; set; }
    }
}
