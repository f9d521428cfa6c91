// Stand-in for the vSphere API binding (Vim25Service): the data objects the product reads and sends.
namespace Vim25Api
{
    public class DynamicData
    {
    }

    public class DynamicProperty
    {
        public string name { get; set; }
        public object val { get; set; }
    }

    public class ObjectContent : DynamicData
    {
        public ManagedObjectReference obj { get; set; }
        public DynamicProperty[] propSet { get; set; }
    }

    public class SelectionSpec : DynamicData
    {
        public string name { get; set; }
    }

    public class TraversalSpec : SelectionSpec
    {
        public string type { get; set; }
        public string path { get; set; }
        public bool skip { get; set; }
        public bool skipSpecified { get; set; }
        public SelectionSpec[] selectSet { get; set; }
    }

    public class ObjectSpec : DynamicData
    {
        public ManagedObjectReference obj { get; set; }
        public bool skip { get; set; }
        public bool skipSpecified { get; set; }
        public SelectionSpec[] selectSet { get; set; }
    }

    public class PropertySpec : DynamicData
    {
        public string type { get; set; }
        public bool all { get; set; }
        public bool allSpecified { get; set; }
        public string[] pathSet { get; set; }
    }

    public class PropertyFilterSpec : DynamicData
    {
        public PropertySpec[] propSet { get; set; }
        public ObjectSpec[] objectSet { get; set; }
    }

    public class RetrieveOptions : DynamicData
    {
        public int maxObjects { get; set; }
        public bool maxObjectsSpecified { get; set; }
    }

    public class RetrieveResult : DynamicData
    {
        public string token { get; set; }
        public ObjectContent[] objects { get; set; }
    }

    public class WaitOptions : DynamicData
    {
    }

    public class UpdateSet : DynamicData
    {
    }

    public class ServiceContent : DynamicData
    {
    }

    public class Capability : DynamicData
    {
    }

    public class AboutInfo : DynamicData
    {
    }

    public class UserSession : DynamicData
    {
    }

    public class AlarmState : DynamicData
    {
    }

    public class CustomFieldValue : DynamicData
    {
    }

    public class CustomFieldDef : DynamicData
    {
    }

    public class Event : DynamicData
    {
    }

    public class Permission : DynamicData
    {
    }

    public class Tag : DynamicData
    {
    }

    public class TaskInfo : DynamicData
    {
    }

    public class LocalizedMethodFault : DynamicData
    {
    }

    public class OptionValue : DynamicData
    {
    }

    public class GuestAuthentication : DynamicData
    {
    }

    public class NamePasswordAuthentication : GuestAuthentication
    {
    }

    public class GuestInfo : DynamicData
    {
    }

    public class HostCapability : DynamicData
    {
    }

    public class HostConfigInfo : DynamicData
    {
    }

    public class HostConfigManager : DynamicData
    {
    }

    public class HostConfigSummary : DynamicData
    {
    }

    public class HostDnsConfig : DynamicData
    {
    }

    public class HostHardwareInfo : DynamicData
    {
    }

    public class HostHostBusAdapter : DynamicData
    {
    }

    public class HostInternetScsiHba : HostHostBusAdapter
    {
    }

    public class HostInternetScsiHbaStaticTarget : DynamicData
    {
    }

    public class HostInternetScsiHbaAuthenticationProperties : DynamicData
    {
    }

    public class HostTargetTransport : DynamicData
    {
    }

    public class HostInternetScsiTargetTransport : HostTargetTransport
    {
    }

    public class HostIpConfig : DynamicData
    {
    }

    public class HostIpRouteConfig : DynamicData
    {
    }

    public class HostLicensableResourceInfo : DynamicData
    {
    }

    public class HostListSummary : DynamicData
    {
    }

    public class HostMaintenanceSpec : DynamicData
    {
    }

    public class HostNetCapabilities : DynamicData
    {
    }

    public class HostNetOffloadCapabilities : DynamicData
    {
    }

    public class HostNetworkConfig : DynamicData
    {
    }

    public class HostNetworkInfo : DynamicData
    {
    }

    public class HostRuntimeInfo : DynamicData
    {
    }

    public class HostScsiTopologyInterface : DynamicData
    {
    }

    public class HostScsiTopologyTarget : DynamicData
    {
    }

    public class HostStorageDeviceInfo : DynamicData
    {
    }

    public class HostSystemResourceInfo : DynamicData
    {
    }

    public class IscsiPortInfo : DynamicData
    {
    }

    public class PhysicalNic : DynamicData
    {
    }

    public class NetworkSummary : DynamicData
    {
    }

    public class ResourceConfigSpec : DynamicData
    {
    }

    public class ResourcePoolRuntimeInfo : DynamicData
    {
    }

    public class ResourcePoolSummary : DynamicData
    {
    }

    public class ClusterActionHistory : DynamicData
    {
    }

    public class ClusterConfigInfo : DynamicData
    {
    }

    public class ClusterDrsFaults : DynamicData
    {
    }

    public class ClusterDrsMigration : DynamicData
    {
    }

    public class ClusterDrsRecommendation : DynamicData
    {
    }

    public class ClusterRecommendation : DynamicData
    {
    }

    public class ComputeResourceConfigInfo : DynamicData
    {
    }

    public class ComputeResourceSummary : DynamicData
    {
    }

    public class DVPortgroupConfigInfo : DynamicData
    {
    }

    public class DVSCapability : DynamicData
    {
    }

    public class DVSConfigInfo : DynamicData
    {
    }

    public class DVSNetworkResourcePool : DynamicData
    {
    }

    public class DVSRuntimeInfo : DynamicData
    {
    }

    public class DVSSummary : DynamicData
    {
    }

    public class DatacenterConfigInfo : DynamicData
    {
    }

    public class DatastoreCapability : DynamicData
    {
    }

    public class DatastoreHostMount : DynamicData
    {
    }

    public class DatastoreInfo : DynamicData
    {
    }

    public class DatastoreSummary : DynamicData
    {
    }

    public class StorageIORMInfo : DynamicData
    {
    }

    public class StoragePodSummary : DynamicData
    {
    }

    public class PodStorageDrsEntry : DynamicData
    {
    }

    public class VAppConfigInfo : DynamicData
    {
    }

    public class VirtualAppLinkInfo : DynamicData
    {
    }

    public class VirtualDevice : DynamicData
    {
    }

    public class VirtualDeviceBackingInfo : DynamicData
    {
    }

    public class VirtualDeviceFileBackingInfo : VirtualDeviceBackingInfo
    {
    }

    public class VirtualDisk : VirtualDevice
    {
    }

    public class VirtualDiskFlatVer2BackingInfo : VirtualDeviceFileBackingInfo
    {
    }

    public class VirtualDiskRawDiskMappingVer1BackingInfo : VirtualDeviceFileBackingInfo
    {
    }

    public class VirtualDiskSeSparseBackingInfo : VirtualDeviceFileBackingInfo
    {
    }

    public class VirtualEthernetCard : VirtualDevice
    {
    }

    public class VirtualMachineCapability : DynamicData
    {
    }

    public class VirtualMachineConfigInfo : DynamicData
    {
    }

    public class VirtualMachineConfigSpec : DynamicData
    {
    }

    public class VirtualMachineFileLayoutEx : DynamicData
    {
    }

    public class VirtualMachineRuntimeInfo : DynamicData
    {
    }

    public class VirtualMachineSnapshotInfo : DynamicData
    {
    }

    public class VirtualMachineSnapshotTree : DynamicData
    {
    }

    public class VirtualMachineStorageInfo : DynamicData
    {
    }

    public class VirtualMachineSummary : DynamicData
    {
    }

    public class MethodFault : DynamicData
    {
    }

    public class VimFault : MethodFault
    {
    }

    public class DiskChangeInfo : DynamicData
    {
    }

    public class GuestFileAttributes : DynamicData
    {
    }

    public class GuestWindowsFileAttributes : GuestFileAttributes
    {
    }

    public class FileTransferInformation : DynamicData
    {
    }

    public class GuestListFileInfo : DynamicData
    {
    }

    public class GuestProgramSpec : DynamicData
    {
    }

    public class GuestProcessInfo : DynamicData
    {
    }
}
