/*
 * Holds a validated vSphere managed object reference together with its session, and is the common
 * base for the typed wrappers. The constructor accepts only complete references whose type is in a
 * fixed list. Construct maps a reference's type string to the matching subclass, whose own
 * constructor narrows the type further and may apply a version gate. Identity rests on the
 * reference alone: equality, hashing and ToString use only its type and Value. GetProperty and
 * GetProperties read live values through the session's PropertyCollector, using a filter that
 * names this one object and the requested property paths.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using Lannoto.Contracts.Data.DataStructures;
    using System;
    using System.Collections.Generic;
    using Vim25Api;

    /// <summary>
    /// Each shown subclass passes its arguments straight to this constructor, so these checks run
    /// before any subclass check. The two public readonly fields can be assigned only in the
    /// constructor and never change afterwards.
    /// </summary>
    public abstract class ManagedObject
    {
        /// <summary>
        /// Vmware session object.
        /// </summary>
        public readonly VmwareSession session;

        /// <summary>
        /// MOR object owner for underlying vmware object/resource.
        /// </summary>
        public readonly ManagedObjectReference mor; // MORef

        /// <summary>
        /// Initialize a ManagedObject for the given MOR after checking that the MOR 
        /// is complete and of a known managed object type.
        /// </summary>
        /// <param name="mor">Managed object reference.</param>
        /// <param name="session">Vmware session.</param>
        protected ManagedObject(ManagedObjectReference mor, VmwareSession session)
        {
            // The field is assigned inside the test, before validation. That is harmless, because
            // a failed check throws and no instance escapes. A reference missing its type or its
            // Value is treated like a null reference, so all three cases raise
            // ArgumentNullException naming "mor".
            if ((this.mor = mor) == null || mor.type == null || mor.Value == null)
            {
                throw new ArgumentNullException("mor");
            }
            // Acts as an allow-list of known managed object type strings. A listed type falls
            // through to the session check, and any other type string throws. A new wrapper class
            // needs its type added here as well as in Construct; otherwise construction fails with
            // InvalidCastException.
            switch (mor.type)
            {
                // TYPE_MANAGED_OBJECT is accepted here but has no case in Construct, so Construct
                // throws for that type string.
                case VimClient.TYPE_MANAGED_OBJECT:
                case VimClient.TYPE_MANAGED_ENTITY:
                case VimClient.TYPE_CONTAINER_VIEW:
                case VimClient.TYPE_OPAQUE_NETWORK:
                case VimClient.TYPE_SCHEDULED_TASK:
                case VimClient.TYPE_IP_POOL_MANAGER:
                case VimClient.TYPE_OPTION_MANAGER:
                case VimClient.TYPE_SIMPLE_COMMAND:
                case VimClient.TYPE_USER_DIRECTORY:
                case VimClient.TYPE_INVENTORY_VIEW:
                case VimClient.TYPE_ALARM_MANAGER:
                case VimClient.TYPE_EVENT_MANAGER:
                case VimClient.TYPE_RESOURCE_POOL:
                case VimClient.TYPE_HTTP_NFC_LEASE:
                case VimClient.TYPE_ISCSI_MANAGER:
                case VimClient.TYPE_AUTHORIZATION_MANAGER:
                case VimClient.TYPE_TASK_HISTORY_COLLECTOR:
                case VimClient.TYPE_HOST_AUTO_START_MANAGER:
                case VimClient.TYPE_HOST_BOOT_DEVICE_SYSTEM:
                case VimClient.TYPE_HOST_DATASTORE_BROWSER:
                case VimClient.TYPE_HOST_DIAGNOSTIC_SYSTEM:
                case VimClient.TYPE_SCHEDULED_TASK_MANAGER:
                case VimClient.TYPE_CERTIFICATE_MANAGER:
                case VimClient.TYPE_ENVIRONMENT_BROWSER:
                case VimClient.TYPE_HOST_FIREWALL_SYSTEM:
                case VimClient.TYPE_HOST_FIRMWARE_SYSTEM:
                case VimClient.TYPE_HOST_DIRECTORY_STORE:
                case VimClient.TYPE_HOST_DATE_TIME_SYSTEM:
                case VimClient.TYPE_PERFORMANCE_MANAGER:
                case VimClient.TYPE_HOST_PROFILE_MANAGER:
                case VimClient.TYPE_VIRTUAL_DISK_MANAGER:
                case VimClient.TYPE_VRP_RESOURCE_MANAGER:
                case VimClient.TYPE_CUSTOM_FIELDS_MANAGER:
                case VimClient.TYPE_HOST_GRAPHICS_MANAGER:
                case VimClient.TYPE_GUEST_PROCESS_MANAGER:
                case VimClient.TYPE_HOST_DATASTORE_SYSTEM:
                case VimClient.TYPE_LOCALIZATION_MANAGER:
                case VimClient.TYPE_CUSTOMIZATION_SPEC_MANAGER:
                case VimClient.TYPE_DISTRIBUTED_VIRTUAL_SWITCH:
                case VimClient.TYPE_LICENSE_ASSIGNMENT_MANAGER:
                case VimClient.TYPE_PROFILE_COMPLIANCE_MANAGER:
                case VimClient.TYPE_DATASTORE_NAMESPACE_MANAGER:
                case VimClient.TYPE_HOST_AUTHENTICATION_MANAGER:
                case VimClient.TYPE_DIAGNOSTIC_MANAGER:
                case VimClient.TYPE_HOST_VMOTION_SYSTEM:
                case VimClient.TYPE_CLUSTER_EVC_MANAGER:
                case VimClient.TYPE_HOST_NETWORK_SYSTEM:
                case VimClient.TYPE_HOST_SERVICE_SYSTEM:
                case VimClient.TYPE_HOST_STORAGE_SYSTEM:
                case VimClient.TYPE_VSAN_UPGRADE_SYSTEM:
                case VimClient.TYPE_GUEST_ALIAS_MANAGER:
                case VimClient.TYPE_HOST_ACCESS_MANAGER:
                case VimClient.TYPE_HOST_VFLASH_MANAGER:
                case VimClient.TYPE_PROPERTY_COLLECTOR:
                case VimClient.TYPE_MANAGED_OBJECT_VIEW:
                case VimClient.TYPE_DISTRIBUTED_VIRTUAL_SWITCH_MANAGER:
                case VimClient.TYPE_EXTENSIBLE_MANAGED_OBJECT:
                case VimClient.TYPE_HOST_AUTHENTICATION_STORE:
                case VimClient.TYPE_HOST_LOCAL_AUTHENTICATION:
                case VimClient.TYPE_HOST_ESX_AGENT_HOST_MANAGER:
                case VimClient.TYPE_HOST_LOCAL_ACCOUNT_MANAGER:
                case VimClient.TYPE_RESOURCE_PLANNING_MANAGER:
                case VimClient.TYPE_ALARM:
                case VimClient.TYPE_HOST_CPU_SCHEDULER_SYSTEM:
                case VimClient.TYPE_CLUSTER_COMPUTE_RESOURCE:
                case VimClient.TYPE_VIRTUAL_MACHINE_SNAPSHOT:
                case VimClient.TYPE_GUEST_OPERATIONS_MANAGER:
                case VimClient.TYPE_HOST_CERTIFICATE_MANAGER:
                case VimClient.TYPE_HOST_HEALTH_STATUS_SYSTEM:
                case VimClient.TYPE_HOST_IMAGE_CONFIG_MANAGER:
                case VimClient.TYPE_HOST_KERNEL_MODULE_SYSTEM:
                case VimClient.TYPE_HOST_VSAN_INTERNAL_SYSTEM:
                case VimClient.TYPE_STORAGE_RESOURCE_MANAGER:
                case VimClient.TYPE_HOST_MEMORY_SYSTEM:
                case VimClient.TYPE_EXTENSION_MANAGER:
                case VimClient.TYPE_GUEST_AUTH_MANAGER:
                case VimClient.TYPE_GUEST_FILE_MANAGER:
                case VimClient.TYPE_HISTORY_COLLECTOR:
                case VimClient.TYPE_HOST_PATCH_MANAGER:
                case VimClient.TYPE_HOST_PCI_PASSTHRU_SYSTEM:
                case VimClient.TYPE_HOST_VIRTUAL_NIC_MANAGER:
                case VimClient.TYPE_EVENT_HISTORY_COLLECTOR:
                case VimClient.TYPE_OVERHEAD_MEMORY_MANAGER:
                case VimClient.TYPE_CLUSTER_PROFILE_MANAGER:
                case VimClient.TYPE_VIRTUALIZATION_MANAGER:
                case VimClient.TYPE_COMPUTE_RESOURCE:
                case VimClient.TYPE_HOST_POWER_SYSTEM:
                case VimClient.TYPE_IO_FILTER_MANAGER:
                case VimClient.TYPE_MESSAGE_BUS_PROXY:
                case VimClient.TYPE_SERVICE_INSTANCE:
                case VimClient.TYPE_DATACENTER:
                case VimClient.TYPE_STORAGE_POD:
                case VimClient.TYPE_HOST_SYSTEM:
                case VimClient.TYPE_VIRTUAL_APP:
                case VimClient.TYPE_OVF_MANAGER:
                case VimClient.TYPE_DATASTORE:
                case VimClient.TYPE_VMWARE_DISTRIBUTED_VIRTUAL_SWITCH:
                case VimClient.TYPE_FOLDER:
                case VimClient.TYPE_NETWORK:
                case VimClient.TYPE_PROFILE:
                case VimClient.TYPE_DISTRIBUTED_VIRTUAL_PORTGROUP:
                case VimClient.TYPE_GUEST_WINDOWS_REGISTRY_MANAGER:
                case VimClient.TYPE_VIRTUAL_MACHINE:
                case VimClient.TYPE_HOST_SNMP_SYSTEM:
                case VimClient.TYPE_HOST_VSAN_SYSTEM:
                case VimClient.TYPE_LICENSE_MANAGER:
                case VimClient.TYPE_CLUSTER_PROFILE:
                case VimClient.TYPE_PROFILE_MANAGER:
                case VimClient.TYPE_PROPERTY_FILTER:
                case VimClient.TYPE_SERVICE_MANAGER:
                case VimClient.TYPE_SESSION_MANAGER:
                case VimClient.TYPE_TASK:
                case VimClient.TYPE_VIEW:
                case VimClient.TYPE_FILE_MANAGER:
                case VimClient.TYPE_HOST_PROFILE:
                case VimClient.TYPE_SEARCH_INDEX:
                case VimClient.TYPE_TASK_MANAGER:
                case VimClient.TYPE_VIEW_MANAGER:
                case VimClient.TYPE_HOST_ACTIVE_DIRECTORY_AUTHENTICATION:
                case VimClient.TYPE_VIRTUAL_MACHINE_PROVISIONING_CHECKER:
                case VimClient.TYPE_HOST_CACHE_CONFIGURATION_MANAGER:
                case VimClient.TYPE_LIST_VIEW:
                case VimClient.TYPE_VIRTUAL_MACHINE_COMPATIBILITY_CHECKER:
                    // The session is checked only after the type is accepted, so an unknown type
                    // with a null session reports InvalidCastException, not ArgumentNullException.
                    // Because this runs before any subclass body, the shown direct subclasses can
                    // call session.CheckVersion without their own null check.
                    this.session = session ?? throw new ArgumentNullException("session");
                    break;

                default:
                    // The message is the fixed text "ManagedObject", not the offending type.
                    // Construct, by contrast, puts the type string in its message.
                    throw new InvalidCastException("ManagedObject");
            }
        }

        /// <summary>
        /// Typed form of Construct: it builds the wrapper chosen by the reference's type and casts
        /// it to T. A null reference gives null, since casting null to a class type succeeds. If
        /// the type maps to a class that is not T, for example asking for Datacenter with a folder
        /// reference, the cast throws InvalidCastException after the wrapper has been built.
        /// </summary>
        public static T Construct<T>(ManagedObjectReference mor, VmwareSession session) where T : ManagedObject
        {
            // The cast is the only check that T matches; the switch in the untyped overload
            // decides the runtime class.
            return (T)Construct(mor, session);
        }

        /// <summary>
        /// Factory that picks the wrapper class from the reference's type string and hands both
        /// arguments to that class's constructor, where the base and subclass checks then run.
        /// Version gates live in the subclass constructors, so a type with a case here can still
        /// fail with NotSupportedException when CheckVersion rejects the session.
        /// </summary>
        public static ManagedObject Construct(ManagedObjectReference mor, VmwareSession session)
        {
            // A null reference is not an error here, unlike in the constructor. Callers get null
            // back and can pass a reference that may be absent, then test the result.
            if (null == mor)
            {
                return null;
            }
            // A present but incomplete reference still throws the same ArgumentNullException the
            // constructor would.
            if (mor.type == null || mor.Value == null)
            {
                throw new ArgumentNullException("mor");
            }
            // Each case builds exactly one class named after the exact type string. For example, a
            // cluster-profile reference produces a ClusterProfile, not the Profile class whose
            // constructor also accepts that type.
            switch (mor.type)
            {
                case VimClient.TYPE_MANAGED_ENTITY:
                    return new ManagedEntity(mor, session);
                case VimClient.TYPE_CONTAINER_VIEW:
                    return new ContainerView(mor, session);
                case VimClient.TYPE_OPAQUE_NETWORK:
                    return new OpaqueNetwork(mor, session);
                case VimClient.TYPE_SCHEDULED_TASK:
                    return new ScheduledTask(mor, session);
                // IpPoolManager and the other gated classes throw NotSupportedException from here
                // when CheckVersion fails. For example, IpPoolManager asks for "4.0" and
                // MessageBusProxy for "6.0".
                case VimClient.TYPE_IP_POOL_MANAGER:
                    return new IpPoolManager(mor, session);
                case VimClient.TYPE_OPTION_MANAGER:
                    return new OptionManager(mor, session);
                case VimClient.TYPE_SIMPLE_COMMAND:
                    return new SimpleCommand(mor, session);
                case VimClient.TYPE_USER_DIRECTORY:
                    return new UserDirectory(mor, session);
                case VimClient.TYPE_INVENTORY_VIEW:
                    return new InventoryView(mor, session);
                case VimClient.TYPE_ALARM_MANAGER:
                    return new AlarmManager(mor, session);
                case VimClient.TYPE_EVENT_MANAGER:
                    return new EventManager(mor, session);
                case VimClient.TYPE_RESOURCE_POOL:
                    return new ResourcePool(mor, session);
                case VimClient.TYPE_HTTP_NFC_LEASE:
                    return new HttpNfcLease(mor, session);
                case VimClient.TYPE_ISCSI_MANAGER:
                    return new IscsiManager(mor, session);
                case VimClient.TYPE_AUTHORIZATION_MANAGER:
                    return new AuthorizationManager(mor, session);
                case VimClient.TYPE_TASK_HISTORY_COLLECTOR:
                    return new TaskHistoryCollector(mor, session);
                case VimClient.TYPE_HOST_AUTO_START_MANAGER:
                    return new HostAutoStartManager(mor, session);
                case VimClient.TYPE_HOST_BOOT_DEVICE_SYSTEM:
                    return new HostBootDeviceSystem(mor, session);
                case VimClient.TYPE_HOST_DATASTORE_BROWSER:
                    return new HostDatastoreBrowser(mor, session);
                case VimClient.TYPE_HOST_DIAGNOSTIC_SYSTEM:
                    return new HostDiagnosticSystem(mor, session);
                case VimClient.TYPE_SCHEDULED_TASK_MANAGER:
                    return new ScheduledTaskManager(mor, session);
                case VimClient.TYPE_CERTIFICATE_MANAGER:
                    return new CertificateManager(mor, session);
                case VimClient.TYPE_ENVIRONMENT_BROWSER:
                    return new EnvironmentBrowser(mor, session);
                case VimClient.TYPE_HOST_FIREWALL_SYSTEM:
                    return new HostFirewallSystem(mor, session);
                case VimClient.TYPE_HOST_FIRMWARE_SYSTEM:
                    return new HostFirmwareSystem(mor, session);
                case VimClient.TYPE_HOST_DIRECTORY_STORE:
                    return new HostDirectoryStore(mor, session);
                case VimClient.TYPE_HOST_DATE_TIME_SYSTEM:
                    return new HostDateTimeSystem(mor, session);
                case VimClient.TYPE_PERFORMANCE_MANAGER:
                    return new PerformanceManager(mor, session);
                case VimClient.TYPE_HOST_PROFILE_MANAGER:
                    return new HostProfileManager(mor, session);
                case VimClient.TYPE_VIRTUAL_DISK_MANAGER:
                    return new VirtualDiskManager(mor, session);
                case VimClient.TYPE_VRP_RESOURCE_MANAGER:
                    return new VRPResourceManager(mor, session);
                case VimClient.TYPE_CUSTOM_FIELDS_MANAGER:
                    return new CustomFieldsManager(mor, session);
                case VimClient.TYPE_HOST_GRAPHICS_MANAGER:
                    return new HostGraphicsManager(mor, session);
                case VimClient.TYPE_GUEST_PROCESS_MANAGER:
                    return new GuestProcessManager(mor, session);
                case VimClient.TYPE_HOST_DATASTORE_SYSTEM:
                    return new HostDatastoreSystem(mor, session);
                case VimClient.TYPE_LOCALIZATION_MANAGER:
                    return new LocalizationManager(mor, session);
                case VimClient.TYPE_CUSTOMIZATION_SPEC_MANAGER:
                    return new CustomizationSpecManager(mor, session);
                case VimClient.TYPE_DISTRIBUTED_VIRTUAL_SWITCH:
                    return new DistributedVirtualSwitch(mor, session);
                case VimClient.TYPE_LICENSE_ASSIGNMENT_MANAGER:
                    return new LicenseAssignmentManager(mor, session);
                case VimClient.TYPE_PROFILE_COMPLIANCE_MANAGER:
                    return new ProfileComplianceManager(mor, session);
                case VimClient.TYPE_DATASTORE_NAMESPACE_MANAGER:
                    return new DatastoreNamespaceManager(mor, session);
                case VimClient.TYPE_HOST_AUTHENTICATION_MANAGER:
                    return new HostAuthenticationManager(mor, session);
                case VimClient.TYPE_DIAGNOSTIC_MANAGER:
                    return new DiagnosticManager(mor, session);
                case VimClient.TYPE_HOST_VMOTION_SYSTEM:
                    return new HostVMotionSystem(mor, session);
                case VimClient.TYPE_CLUSTER_EVC_MANAGER:
                    return new ClusterEVCManager(mor, session);
                case VimClient.TYPE_HOST_NETWORK_SYSTEM:
                    return new HostNetworkSystem(mor, session);
                case VimClient.TYPE_HOST_SERVICE_SYSTEM:
                    return new HostServiceSystem(mor, session);
                case VimClient.TYPE_HOST_STORAGE_SYSTEM:
                    return new HostStorageSystem(mor, session);
                case VimClient.TYPE_VSAN_UPGRADE_SYSTEM:
                    return new VsanUpgradeSystem(mor, session);
                case VimClient.TYPE_GUEST_ALIAS_MANAGER:
                    return new GuestAliasManager(mor, session);
                case VimClient.TYPE_HOST_ACCESS_MANAGER:
                    return new HostAccessManager(mor, session);
                case VimClient.TYPE_HOST_VFLASH_MANAGER:
                    return new HostVFlashManager(mor, session);
                case VimClient.TYPE_PROPERTY_COLLECTOR:
                    return new PropertyCollector(mor, session);
                // ManagedObjectView is built directly for this type. ListView, which derives from
                // it, has its own case further down.
                case VimClient.TYPE_MANAGED_OBJECT_VIEW:
                    return new ManagedObjectView(mor, session);
                case VimClient.TYPE_DISTRIBUTED_VIRTUAL_SWITCH_MANAGER:
                    return new DistributedVirtualSwitchManager(mor, session);
                case VimClient.TYPE_EXTENSIBLE_MANAGED_OBJECT:
                    return new ExtensibleManagedObject(mor, session);
                case VimClient.TYPE_HOST_AUTHENTICATION_STORE:
                    return new HostAuthenticationStore(mor, session);
                case VimClient.TYPE_HOST_LOCAL_AUTHENTICATION:
                    return new HostLocalAuthentication(mor, session);
                case VimClient.TYPE_HOST_ESX_AGENT_HOST_MANAGER:
                    return new HostEsxAgentHostManager(mor, session);
                case VimClient.TYPE_HOST_LOCAL_ACCOUNT_MANAGER:
                    return new HostLocalAccountManager(mor, session);
                case VimClient.TYPE_RESOURCE_PLANNING_MANAGER:
                    return new ResourcePlanningManager(mor, session);
                case VimClient.TYPE_ALARM:
                    return new Alarm(mor, session);
                case VimClient.TYPE_HOST_CPU_SCHEDULER_SYSTEM:
                    return new HostCpuSchedulerSystem(mor, session);
                case VimClient.TYPE_CLUSTER_COMPUTE_RESOURCE:
                    return new ClusterComputeResource(mor, session);
                case VimClient.TYPE_VIRTUAL_MACHINE_SNAPSHOT:
                    return new VirtualMachineSnapshot(mor, session);
                case VimClient.TYPE_GUEST_OPERATIONS_MANAGER:
                    return new GuestOperationsManager(mor, session);
                case VimClient.TYPE_HOST_CERTIFICATE_MANAGER:
                    return new HostCertificateManager(mor, session);
                case VimClient.TYPE_HOST_HEALTH_STATUS_SYSTEM:
                    return new HostHealthStatusSystem(mor, session);
                case VimClient.TYPE_HOST_IMAGE_CONFIG_MANAGER:
                    return new HostImageConfigManager(mor, session);
                case VimClient.TYPE_HOST_KERNEL_MODULE_SYSTEM:
                    return new HostKernelModuleSystem(mor, session);
                case VimClient.TYPE_HOST_VSAN_INTERNAL_SYSTEM:
                    return new HostVsanInternalSystem(mor, session);
                case VimClient.TYPE_STORAGE_RESOURCE_MANAGER:
                    return new StorageResourceManager(mor, session);
                case VimClient.TYPE_HOST_MEMORY_SYSTEM:
                    return new HostMemorySystem(mor, session);
                case VimClient.TYPE_EXTENSION_MANAGER:
                    return new ExtensionManager(mor, session);
                case VimClient.TYPE_GUEST_AUTH_MANAGER:
                    return new GuestAuthManager(mor, session);
                case VimClient.TYPE_GUEST_FILE_MANAGER:
                    return new GuestFileManager(mor, session);
                case VimClient.TYPE_HISTORY_COLLECTOR:
                    return new HistoryCollector(mor, session);
                case VimClient.TYPE_HOST_PATCH_MANAGER:
                    return new HostPatchManager(mor, session);
                case VimClient.TYPE_HOST_PCI_PASSTHRU_SYSTEM:
                    return new HostPciPassthruSystem(mor, session);
                case VimClient.TYPE_HOST_VIRTUAL_NIC_MANAGER:
                    return new HostVirtualNicManager(mor, session);
                case VimClient.TYPE_EVENT_HISTORY_COLLECTOR:
                    return new EventHistoryCollector(mor, session);
                case VimClient.TYPE_OVERHEAD_MEMORY_MANAGER:
                    return new OverheadMemoryManager(mor, session);
                case VimClient.TYPE_CLUSTER_PROFILE_MANAGER:
                    return new ClusterProfileManager(mor, session);
                case VimClient.TYPE_VIRTUALIZATION_MANAGER:
                    return new VirtualizationManager(mor, session);
                case VimClient.TYPE_COMPUTE_RESOURCE:
                    return new ComputeResource(mor, session);
                case VimClient.TYPE_HOST_POWER_SYSTEM:
                    return new HostPowerSystem(mor, session);
                case VimClient.TYPE_IO_FILTER_MANAGER:
                    return new IoFilterManager(mor, session);
                case VimClient.TYPE_MESSAGE_BUS_PROXY:
                    return new MessageBusProxy(mor, session);
                case VimClient.TYPE_SERVICE_INSTANCE:
                    return new ServiceInstance(mor, session);
                case VimClient.TYPE_DATACENTER:
                    return new Datacenter(mor, session);
                case VimClient.TYPE_STORAGE_POD:
                    return new StoragePod(mor, session);
                case VimClient.TYPE_HOST_SYSTEM:
                    return new HostSystem(mor, session);
                case VimClient.TYPE_VIRTUAL_APP:
                    return new VirtualApp(mor, session);
                case VimClient.TYPE_OVF_MANAGER:
                    return new OvfManager(mor, session);
                case VimClient.TYPE_DATASTORE:
                    return new Datastore(mor, session);
                case VimClient.TYPE_VMWARE_DISTRIBUTED_VIRTUAL_SWITCH:
                    return new VmwareDistributedVirtualSwitch(mor, session);
                case VimClient.TYPE_FOLDER:
                    return new Folder(mor, session);
                case VimClient.TYPE_NETWORK:
                    return new Network(mor, session);
                case VimClient.TYPE_PROFILE:
                    return new Profile(mor, session);
                case VimClient.TYPE_DISTRIBUTED_VIRTUAL_PORTGROUP:
                    return new DistributedVirtualPortgroup(mor, session);
                case VimClient.TYPE_GUEST_WINDOWS_REGISTRY_MANAGER:
                    return new GuestWindowsRegistryManager(mor, session);
                case VimClient.TYPE_VIRTUAL_MACHINE:
                    return new VirtualMachine(mor, session);
                case VimClient.TYPE_HOST_SNMP_SYSTEM:
                    return new HostSnmpSystem(mor, session);
                case VimClient.TYPE_HOST_VSAN_SYSTEM:
                    return new HostVsanSystem(mor, session);
                case VimClient.TYPE_LICENSE_MANAGER:
                    return new LicenseManager(mor, session);
                case VimClient.TYPE_CLUSTER_PROFILE:
                    return new ClusterProfile(mor, session);
                case VimClient.TYPE_PROFILE_MANAGER:
                    return new ProfileManager(mor, session);
                case VimClient.TYPE_PROPERTY_FILTER:
                    return new PropertyFilter(mor, session);
                case VimClient.TYPE_SERVICE_MANAGER:
                    return new ServiceManager(mor, session);
                case VimClient.TYPE_SESSION_MANAGER:
                    return new SessionManager(mor, session);
                case VimClient.TYPE_TASK:
                    return new Task(mor, session);
                case VimClient.TYPE_VIEW:
                    return new View(mor, session);
                case VimClient.TYPE_FILE_MANAGER:
                    return new FileManager(mor, session);
                case VimClient.TYPE_HOST_PROFILE:
                    return new HostProfile(mor, session);
                case VimClient.TYPE_SEARCH_INDEX:
                    return new SearchIndex(mor, session);
                case VimClient.TYPE_TASK_MANAGER:
                    return new TaskManager(mor, session);
                case VimClient.TYPE_VIEW_MANAGER:
                    return new ViewManager(mor, session);
                case VimClient.TYPE_HOST_ACTIVE_DIRECTORY_AUTHENTICATION:
                    return new HostActiveDirectoryAuthentication(mor, session);
                case VimClient.TYPE_VIRTUAL_MACHINE_PROVISIONING_CHECKER:
                    return new VirtualMachineProvisioningChecker(mor, session);
                case VimClient.TYPE_HOST_CACHE_CONFIGURATION_MANAGER:
                    return new HostCacheConfigurationManager(mor, session);
                case VimClient.TYPE_LIST_VIEW:
                    return new ListView(mor, session);
                case VimClient.TYPE_VIRTUAL_MACHINE_COMPATIBILITY_CHECKER:
                    return new VirtualMachineCompatibilityChecker(mor, session);

                default:
                    // Unlike the constructor, this puts the unrecognised type string itself in the
                    // message, naming the type that had no case.
                    throw new InvalidCastException(mor.type);
            }
        }

        /// <summary>
        /// Lets a wrapper be passed wherever a ManagedObjectReference is expected, returning the
        /// stored reference itself.
        /// </summary>
        public static implicit operator ManagedObjectReference(ManagedObject o)
        {
            // The cast to object bypasses this class's overloaded == operator, which would route a
            // null test through Equals.
            if ((object)o == null)
            {
                return null;
            }
            return o.mor;
        }

        public override string ToString()
        {
            // Null-conditional access keeps this from throwing. A reference with type "X" and
            // Value "1" prints as "X : 1".
            return mor?.type + " : " + mor?.Value;
        }

        /// <summary>
        /// Equality depends only on reference content: two wrappers are equal when their type and
        /// Value strings match ordinally, whatever C# class wraps them. Two nulls are equal;
        /// exactly one null is not.
        /// </summary>
        public static bool Equals(ManagedObject a, ManagedObject b)
        {
            if ((object)a == null && (object)b == null)
            {
                return true;
            }
            if ((object)a == null || (object)b == null)
            {
                return false;
            }
            // Example: two separately built wrappers with type "X" and Value "1" are equal, while
            // type "X" with Value "2" is not. mor is non-null here because the constructor refuses
            // null.
            return string.Equals(a.mor.type, b.mor.type) && string.Equals(a.mor.Value, b.mor.Value);
        }

        public override bool Equals(object obj)
        {
            // Anything that is not a ManagedObject, including null, returns false before the cast.
            // Otherwise the call binds to the one-argument ManagedObject overload, which uses the
            // static comparison.
            return obj is ManagedObject && this.Equals((ManagedObject)obj);
        }

        public static bool operator ==(ManagedObject a, ManagedObject b)
        {
            // The operators share the static Equals, so == compares reference content rather than
            // object identity. Cast to object for a plain null or identity test, as the other
            // members do.
            return Equals(a, b);
        }

        public static bool operator !=(ManagedObject a, ManagedObject b)
        {
            return !Equals(a, b);
        }

        /// <summary>
        /// Reads one property of this object through the session's PropertyCollector and casts its
        /// value to T. It returns the value from the first returned object content that has any
        /// properties, or default(T) when nothing comes back. Every failure, including the final
        /// cast, is rethrown as a plain Exception that wraps the original.
        /// </summary>
        public T GetProperty<T>(string prop)
        {
            ObjectContent[] ocs;
            PropertyFilterSpec propertyFilterSpec;
            PropertySpec propertySpec;
            DynamicProperty[] dynamicProperties;
            try
            {
                // The collector is read from the session on each call, and any exception from
                // getting it is wrapped like the retrieval errors below.
                PropertyCollector propertyCollector = session.PropertyCollector;
                // The filter names only this object, with no selectSet, so nothing is traversed.
                // Because all is false, it asks only for the one requested path on this object's
                // own type.
                PropertyFilterSpec[] filterSpec = new PropertyFilterSpec[]
                {
                propertyFilterSpec = new PropertyFilterSpec
                {
                    propSet = new PropertySpec[]
                    {
                        propertySpec = new PropertySpec
                        {
                            all= false,
                            pathSet = new string[] { prop},
                            type = this.mor.type
                        }
                    },
                    objectSet = new ObjectSpec[] { new ObjectSpec { obj = this.mor } }
                }
                };
                // With one ObjectSpec and no traversal, the filter covers only this object.
                ocs = propertyCollector.RetrieveProperties(filterSpec);

                // When ocs is null, ocs?.Length is null and i < null is false, so the loop is
                // skipped and default(T) is returned. For GetProperty<int> that result is 0; for a
                // class type it is null.
                for (int i = 0; i < ocs?.Length; ++i)
                {
                    dynamicProperties = ocs[i].propSet;
                    if (dynamicProperties != null && dynamicProperties.Length > 0)
                    {
                        // Only the first dynamic property is used, and the spec names a single
                        // path. A value of another type makes this cast throw
                        // InvalidCastException, which the catch below wraps.
                        return (T)dynamicProperties[0].val;
                    }
                }

                // Reached when no object content carried any property.
                return default(T);
            }
            catch (Exception ex)
            {
                // The message joins a fixed code, the property name and the MOR type with "|^|"
                // separators, and keeps the original exception as InnerException.
                throw new Exception(
                 "ALTERR_VMWAREDATAACCESSHELPER_003" +
                 "|^|" + prop +
                     "|^|" + this.mor.type, ex);
            }
        }

        /// <summary>
        /// Reads several properties in one call and returns a dictionary keyed by the requested
        /// names. Every requested name is present in the result, set to null when the server
        /// returned no value for it.
        /// </summary>
        public Dictionary<string, object> GetProperties(params string[] properties)
        {
            // Throw if anything is not valid.
            if (properties == null || properties.Length == 0)
            {
                // An empty params call such as GetProperties() lands here as well as an explicit
                // null array, before any server call.
                throw new ArgumentNullException("properties");
            }

            var ret = new Dictionary<string, object>();
            foreach (var property in properties)
            {
                // Throw if anything is not valid.
                if (property == null)
                {
                    // A single null name rejects the whole call, reported against the array
                    // parameter.
                    throw new ArgumentNullException("properties");
                }

                // Seeding each name with null keeps requested names in the result even when the
                // server omits them. Dictionary.Add throws ArgumentException on a repeated name,
                // so GetProperties("a", "a") fails before contacting the server.
                ret.Add(property, null);
            }

            // Unlike GetProperty, nothing here is wrapped in try/catch, so errors from the
            // collector reach the caller unchanged.
            PropertyCollector pc = session.PropertyCollector;

            // Same single-object shape as in GetProperty, but the whole properties array becomes
            // the path set. skip = false includes this object's own properties in the result.
            PropertyFilterSpec[] filterSpec = new PropertyFilterSpec[]
            {
                new PropertyFilterSpec
                {
                    objectSet = new ObjectSpec[]
                    {
                        new ObjectSpec
                        {
                            obj = mor,
                            skip = false
                        }
                    },
                    propSet = new PropertySpec[]
                    {
                        new PropertySpec
                        {
                            type = mor.type,
                            pathSet = properties
                        }
                    }
                }
            };

            RetrieveOptions retrieveOptions = new RetrieveOptions();
            // RetrieveOptions sets no maximum object count, and only the objects in this one
            // RetrieveResult are read.
            RetrieveResult results = pc.RetrievePropertiesEx(filterSpec, retrieveOptions);
            if (results != null)
            {
                foreach (var result in results.objects)
                {
                    if (result.propSet != null)
                    {
                        foreach (var prop in result.propSet)
                        {
                            // The indexer overwrites the seeded null. Example: requesting "a" and
                            // "b" when only "a" comes back yields a with its value and b with
                            // null. A returned name that was not requested is added as a new key
                            // rather than throwing.
                            ret[prop.name] = prop.val;
                        }
                    }
                }
            }
            else
            {
                // A null result counts as a failure, not an empty answer, and carries a fixed
                // error code.
                throw new Exception("ALTERR_VMWARETASKHELPER_002");
            }

            return ret;
        }

        public bool Equals(ManagedObject other)
        {
            // Delegates to the static comparison so that it agrees with == and Equals(object).
            return Equals(this, other);
        }

        /// <summary>
        /// Distinguishes the managed object instance from others in the list of managed objects
        /// with the same MOR type.
        /// </summary>
        /// <returns>Combined hash of the MOR type and value.</returns>
        public override int GetHashCode()
        {
            // Hashes the same two strings that Equals compares, so wrappers that compare equal
            // give the same hash and act as one key in dictionaries and sets.
            return ObjectHash.CombineHashCodes(mor.type.GetHashCode(), mor.Value.GetHashCode());
        }

        private static int CombineHashCodes(int h1, int h2)
        {
            return ((h1 << 5) + h1) ^ h2;
        }
    }
}
