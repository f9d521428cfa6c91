/*
 * Wraps a vSphere managed object reference together with a session. The constructor checks the
 * reference's type name against a fixed list. Construct maps a type string to the wrapper class of
 * the same name. Each subclass shown here first runs the base checks and then its own exact
 * type-name check; some also apply a session.CheckVersion gate between the two. Equality and
 * hashing go by the reference's type and Value, not by object identity. GetProperty and
 * GetProperties each make one property-collector call per invocation and keep nothing between
 * calls.
 */
using Lannoto.Contracts.Data.DataStructures;
using System;
using System.Collections.Generic;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
    /// <summary>
    /// Abstract base for the typed wrappers. vSphereObject's constructor runs before this one and
    /// rejects a null session before mor is examined.
    /// </summary>
    public abstract class ManagedObject : vSphereObject
    {
        /// <summary>
        /// The wrapped reference, assigned once in the constructor. The implicit conversion returns
        /// it, and equality, hashing and both property readers use its type and Value.
        /// </summary>
        public readonly Vim25Api.ManagedObjectReference mor;

        /// <summary>
        /// Subclass constructors chain here first. So by the time their own checks run, session is
        /// non-null, mor has a non-null type and Value, and mor.type is one of the names in the
        /// switch below.
        /// </summary>
        protected ManagedObject(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(session)
        {
            // The field is assigned inside the null test, so it is set and checked in one
            // expression. The object cast makes the test a plain reference comparison. Only null
            // is rejected, so an empty type or Value string passes this line.
            if (null == (object)(this.mor = mor) || null == mor.type || null == mor.Value) throw new ArgumentNullException(nameof(mor));

            // Whitelist of accepted type names. It is matched case-sensitively, as C# string
            // switches are, so "virtualmachine" in lower case falls through to the default branch.
            switch (mor.type)
            {
                case "ManagedObject":
                case "AlarmManager":
                case "AuthorizationManager":
                case "CertificateManager":
                case "CustomFieldsManager":
                case "CustomizationSpecManager":
                case "DatastoreNamespaceManager":
                case "DiagnosticManager":
                case "DistributedVirtualSwitchManager":
                case "EnvironmentBrowser":
                case "EventManager":
                case "ExtensibleManagedObject":
                case "Alarm":
                case "ClusterEVCManager":
                case "HostCpuSchedulerSystem":
                case "HostFirewallSystem":
                case "HostGraphicsManager":
                case "HostMemorySystem":
                case "HostNetworkSystem":
                case "HostPciPassthruSystem":
                case "HostServiceSystem":
                case "HostStorageSystem":
                case "HostVirtualNicManager":
                case "HostVMotionSystem":
                case "ManagedEntity":
                case "ComputeResource":
                case "ClusterComputeResource":
                case "Datacenter":
                case "Datastore":
                case "DistributedVirtualSwitch":
                case "VmwareDistributedVirtualSwitch":
                case "Folder":
                case "StoragePod":
                case "HostSystem":
                case "Network":
                case "DistributedVirtualPortgroup":
                case "OpaqueNetwork":
                case "ResourcePool":
                case "VirtualApp":
                case "VirtualMachine":
                case "ScheduledTask":
                case "Task":
                case "VirtualMachineSnapshot":
                case "ExtensionManager":
                case "FileManager":
                case "GuestAliasManager":
                case "GuestAuthManager":
                case "GuestFileManager":
                case "GuestOperationsManager":
                case "GuestProcessManager":
                case "GuestWindowsRegistryManager":
                case "HistoryCollector":
                case "EventHistoryCollector":
                case "TaskHistoryCollector":
                case "HostAccessManager":
                case "HostAuthenticationManager":
                case "HostAuthenticationStore":
                case "HostDirectoryStore":
                case "HostActiveDirectoryAuthentication":
                case "HostLocalAuthentication":
                case "HostAutoStartManager":
                case "HostBootDeviceSystem":
                case "HostCacheConfigurationManager":
                case "HostCertificateManager":
                case "HostDatastoreBrowser":
                case "HostDatastoreSystem":
                case "HostDateTimeSystem":
                case "HostDiagnosticSystem":
                case "HostEsxAgentHostManager":
                case "HostFirmwareSystem":
                case "HostHealthStatusSystem":
                case "HostImageConfigManager":
                case "HostKernelModuleSystem":
                case "HostLocalAccountManager":
                case "HostPatchManager":
                case "HostPowerSystem":
                case "HostSnmpSystem":
                case "HostVFlashManager":
                case "HostVsanInternalSystem":
                case "HostVsanSystem":
                case "HttpNfcLease":
                case "IoFilterManager":
                case "IpPoolManager":
                case "IscsiManager":
                case "LicenseAssignmentManager":
                case "LicenseManager":
                case "LocalizationManager":
                case "MessageBusProxy":
                case "OptionManager":
                case "OverheadMemoryManager":
                case "OvfManager":
                case "PerformanceManager":
                case "Profile":
                case "ClusterProfile":
                case "HostProfile":
                case "ProfileComplianceManager":
                case "ProfileManager":
                case "ClusterProfileManager":
                case "HostProfileManager":
                case "PropertyCollector":
                case "PropertyFilter":
                case "ResourcePlanningManager":
                case "ScheduledTaskManager":
                case "SearchIndex":
                case "ServiceInstance":
                case "ServiceManager":
                case "SessionManager":
                case "SimpleCommand":
                case "StorageResourceManager":
                case "TaskManager":
                case "UserDirectory":
                case "View":
                case "ManagedObjectView":
                case "ContainerView":
                case "InventoryView":
                case "ListView":
                case "ViewManager":
                case "VirtualDiskManager":
                case "VirtualizationManager":
                case "VirtualMachineCompatibilityChecker":
                case "VirtualMachineProvisioningChecker":
                case "VRPResourceManager":
                case "VsanUpgradeSystem":
                    break;
                // Any name outside the list is refused with InvalidCastException. The message here
                // is the class name rather than the offending type string; Construct's default
                // branch reports mor.type instead.
                default:
                    throw new InvalidCastException(nameof(ManagedObject));
            }
        }

        /// <summary>
        /// Generic front end to the factory below. The object is built from mor.type first and only
        /// then cast to T, so the concrete class is decided by the reference, not by T.
        /// </summary>
        public static T Construct<T>(Vim25Api.ManagedObjectReference mor, VmwareSession session) where T : ManagedObject
        {
            // The cast throws InvalidCastException when the built class does not derive from T.
            // Construct<Network> on an "OpaqueNetwork" reference succeeds because OpaqueNetwork
            // derives from Network. Construct<PerformanceManager> on an "OptionManager" reference
            // builds an OptionManager, which derives only from ManagedObject, and then fails the
            // cast.
            return (T)Construct(mor, session);
        }
        /// <summary>
        /// Factory mapping a reference's type string to the wrapper class of the same name. The
        /// base whitelist, any version gate and the exact type check all run inside the chosen
        /// constructor during this call.
        /// </summary>
        public static ManagedObject Construct(Vim25Api.ManagedObjectReference mor, VmwareSession session)
        {
            // A null mor.type would otherwise reach the switch's default branch and throw
            // InvalidCastException. This check makes a bad reference fail with
            // ArgumentNullException instead.
            if (null == (object)mor || null == mor.type || null == mor.Value) throw new ArgumentNullException(nameof(mor));
            // Each case name matches the class it constructs, and each name appears once, so the
            // order of the cases has no effect.
            switch (mor.type)
            {
                case "AlarmManager":
                    return new AlarmManager(mor, session);
                case "AuthorizationManager":
                    return new AuthorizationManager(mor, session);
                case "CertificateManager":
                    return new CertificateManager(mor, session);
                case "CustomFieldsManager":
                    return new CustomFieldsManager(mor, session);
                case "CustomizationSpecManager":
                    return new CustomizationSpecManager(mor, session);
                case "DatastoreNamespaceManager":
                    return new DatastoreNamespaceManager(mor, session);
                case "DiagnosticManager":
                    return new DiagnosticManager(mor, session);
                case "DistributedVirtualSwitchManager":
                    return new DistributedVirtualSwitchManager(mor, session);
                case "EnvironmentBrowser":
                    return new EnvironmentBrowser(mor, session);
                case "EventManager":
                    return new EventManager(mor, session);
                case "ExtensibleManagedObject":
                    return new ExtensibleManagedObject(mor, session);
                case "Alarm":
                    return new Alarm(mor, session);
                case "ClusterEVCManager":
                    return new ClusterEVCManager(mor, session);
                case "HostCpuSchedulerSystem":
                    return new HostCpuSchedulerSystem(mor, session);
                case "HostFirewallSystem":
                    return new HostFirewallSystem(mor, session);
                case "HostGraphicsManager":
                    return new HostGraphicsManager(mor, session);
                case "HostMemorySystem":
                    return new HostMemorySystem(mor, session);
                case "HostNetworkSystem":
                    return new HostNetworkSystem(mor, session);
                case "HostPciPassthruSystem":
                    return new HostPciPassthruSystem(mor, session);
                case "HostServiceSystem":
                    return new HostServiceSystem(mor, session);
                case "HostStorageSystem":
                    return new HostStorageSystem(mor, session);
                case "HostVirtualNicManager":
                    return new HostVirtualNicManager(mor, session);
                case "HostVMotionSystem":
                    return new HostVMotionSystem(mor, session);
                case "ManagedEntity":
                    return new ManagedEntity(mor, session);
                case "ComputeResource":
                    return new ComputeResource(mor, session);
                case "ClusterComputeResource":
                    return new ClusterComputeResource(mor, session);
                case "Datacenter":
                    return new Datacenter(mor, session);
                case "Datastore":
                    return new Datastore(mor, session);
                case "DistributedVirtualSwitch":
                    return new DistributedVirtualSwitch(mor, session);
                case "VmwareDistributedVirtualSwitch":
                    return new VmwareDistributedVirtualSwitch(mor, session);
                case "Folder":
                    return new Folder(mor, session);
                case "StoragePod":
                    return new StoragePod(mor, session);
                case "HostSystem":
                    return new HostSystem(mor, session);
                case "Network":
                    return new Network(mor, session);
                case "DistributedVirtualPortgroup":
                    return new DistributedVirtualPortgroup(mor, session);
                case "OpaqueNetwork":
                    return new OpaqueNetwork(mor, session);
                case "ResourcePool":
                    return new ResourcePool(mor, session);
                case "VirtualApp":
                    return new VirtualApp(mor, session);
                case "VirtualMachine":
                    return new VirtualMachine(mor, session);
                case "ScheduledTask":
                    return new ScheduledTask(mor, session);
                case "Task":
                    return new Task(mor, session);
                case "VirtualMachineSnapshot":
                    return new VirtualMachineSnapshot(mor, session);
                case "ExtensionManager":
                    return new ExtensionManager(mor, session);
                case "FileManager":
                    return new FileManager(mor, session);
                case "GuestAliasManager":
                    return new GuestAliasManager(mor, session);
                case "GuestAuthManager":
                    return new GuestAuthManager(mor, session);
                case "GuestFileManager":
                    return new GuestFileManager(mor, session);
                case "GuestOperationsManager":
                    return new GuestOperationsManager(mor, session);
                case "GuestProcessManager":
                    return new GuestProcessManager(mor, session);
                case "GuestWindowsRegistryManager":
                    return new GuestWindowsRegistryManager(mor, session);
                case "HistoryCollector":
                    return new HistoryCollector(mor, session);
                case "EventHistoryCollector":
                    return new EventHistoryCollector(mor, session);
                case "TaskHistoryCollector":
                    return new TaskHistoryCollector(mor, session);
                case "HostAccessManager":
                    return new HostAccessManager(mor, session);
                case "HostAuthenticationManager":
                    return new HostAuthenticationManager(mor, session);
                case "HostAuthenticationStore":
                    return new HostAuthenticationStore(mor, session);
                case "HostDirectoryStore":
                    return new HostDirectoryStore(mor, session);
                case "HostActiveDirectoryAuthentication":
                    return new HostActiveDirectoryAuthentication(mor, session);
                case "HostLocalAuthentication":
                    return new HostLocalAuthentication(mor, session);
                case "HostAutoStartManager":
                    return new HostAutoStartManager(mor, session);
                case "HostBootDeviceSystem":
                    return new HostBootDeviceSystem(mor, session);
                case "HostCacheConfigurationManager":
                    return new HostCacheConfigurationManager(mor, session);
                case "HostCertificateManager":
                    return new HostCertificateManager(mor, session);
                case "HostDatastoreBrowser":
                    return new HostDatastoreBrowser(mor, session);
                case "HostDatastoreSystem":
                    return new HostDatastoreSystem(mor, session);
                case "HostDateTimeSystem":
                    return new HostDateTimeSystem(mor, session);
                case "HostDiagnosticSystem":
                    return new HostDiagnosticSystem(mor, session);
                case "HostEsxAgentHostManager":
                    return new HostEsxAgentHostManager(mor, session);
                case "HostFirmwareSystem":
                    return new HostFirmwareSystem(mor, session);
                case "HostHealthStatusSystem":
                    return new HostHealthStatusSystem(mor, session);
                case "HostImageConfigManager":
                    return new HostImageConfigManager(mor, session);
                case "HostKernelModuleSystem":
                    return new HostKernelModuleSystem(mor, session);
                case "HostLocalAccountManager":
                    return new HostLocalAccountManager(mor, session);
                case "HostPatchManager":
                    return new HostPatchManager(mor, session);
                case "HostPowerSystem":
                    return new HostPowerSystem(mor, session);
                case "HostSnmpSystem":
                    return new HostSnmpSystem(mor, session);
                case "HostVFlashManager":
                    return new HostVFlashManager(mor, session);
                case "HostVsanInternalSystem":
                    return new HostVsanInternalSystem(mor, session);
                case "HostVsanSystem":
                    return new HostVsanSystem(mor, session);
                case "HttpNfcLease":
                    return new HttpNfcLease(mor, session);
                case "IoFilterManager":
                    return new IoFilterManager(mor, session);
                case "IpPoolManager":
                    return new IpPoolManager(mor, session);
                case "IscsiManager":
                    return new IscsiManager(mor, session);
                case "LicenseAssignmentManager":
                    return new LicenseAssignmentManager(mor, session);
                case "LicenseManager":
                    return new LicenseManager(mor, session);
                case "LocalizationManager":
                    return new LocalizationManager(mor, session);
                case "MessageBusProxy":
                    return new MessageBusProxy(mor, session);
                case "OptionManager":
                    return new OptionManager(mor, session);
                case "OverheadMemoryManager":
                    return new OverheadMemoryManager(mor, session);
                case "OvfManager":
                    return new OvfManager(mor, session);
                case "PerformanceManager":
                    return new PerformanceManager(mor, session);
                case "Profile":
                    return new Profile(mor, session);
                case "ClusterProfile":
                    return new ClusterProfile(mor, session);
                case "HostProfile":
                    return new HostProfile(mor, session);
                case "ProfileComplianceManager":
                    return new ProfileComplianceManager(mor, session);
                case "ProfileManager":
                    return new ProfileManager(mor, session);
                case "ClusterProfileManager":
                    return new ClusterProfileManager(mor, session);
                case "HostProfileManager":
                    return new HostProfileManager(mor, session);
                case "PropertyCollector":
                    return new PropertyCollector(mor, session);
                case "PropertyFilter":
                    return new PropertyFilter(mor, session);
                case "ResourcePlanningManager":
                    return new ResourcePlanningManager(mor, session);
                case "ScheduledTaskManager":
                    return new ScheduledTaskManager(mor, session);
                case "SearchIndex":
                    return new SearchIndex(mor, session);
                case "ServiceInstance":
                    return new ServiceInstance(mor, session);
                case "ServiceManager":
                    return new ServiceManager(mor, session);
                case "SessionManager":
                    return new SessionManager(mor, session);
                case "SimpleCommand":
                    return new SimpleCommand(mor, session);
                case "StorageResourceManager":
                    return new StorageResourceManager(mor, session);
                case "TaskManager":
                    return new TaskManager(mor, session);
                case "UserDirectory":
                    return new UserDirectory(mor, session);
                case "View":
                    return new View(mor, session);
                case "ManagedObjectView":
                    return new ManagedObjectView(mor, session);
                case "ContainerView":
                    return new ContainerView(mor, session);
                case "InventoryView":
                    return new InventoryView(mor, session);
                case "ListView":
                    return new ListView(mor, session);
                case "ViewManager":
                    return new ViewManager(mor, session);
                case "VirtualDiskManager":
                    return new VirtualDiskManager(mor, session);
                case "VirtualizationManager":
                    return new VirtualizationManager(mor, session);
                case "VirtualMachineCompatibilityChecker":
                    return new VirtualMachineCompatibilityChecker(mor, session);
                case "VirtualMachineProvisioningChecker":
                    return new VirtualMachineProvisioningChecker(mor, session);
                case "VRPResourceManager":
                    return new VRPResourceManager(mor, session);
                case "VsanUpgradeSystem":
                    return new VsanUpgradeSystem(mor, session);
                // Unknown names throw InvalidCastException with the type string as message.
                // "ManagedObject" passes the base constructor's list but has no case here, because
                // the class is abstract; such a reference also lands in this branch.
                default:
                    throw new InvalidCastException(mor.type);
            }
        }
        /// <summary>
        /// Lets a wrapper be passed wherever a ManagedObjectReference is expected, returning the
        /// stored mor.
        /// </summary>
        public static implicit operator Vim25Api.ManagedObjectReference(ManagedObject o)
        {
            // The object cast keeps this test from invoking the overloaded == operator below. A
            // null wrapper converts to a null reference instead of throwing.
            if (null == (object)o) return null;
            else return o.mor;
        }
        public override string ToString()
        {
            // Produces "type : Value", such as "Datastore : ds-1". The null-conditional reads
            // render a missing part as empty text instead of throwing.
            return mor?.type + " : " + mor?.Value;
        }
        /// <summary>
        /// Value equality over the pair (mor.type, mor.Value) using ordinal, case-sensitive
        /// comparison. The concrete wrapper class is ignored, so two separately built wrappers of
        /// the same reference compare equal.
        /// </summary>
        public static bool Equals(ManagedObject a, ManagedObject b)
        {
            // Two nulls are equal. The object casts are required here because == on ManagedObject
            // operands would call operator ==, which calls this method again and would recurse
            // without end.
            if (null == (object)a && null == (object)b)
                return true;

            // Exactly one null means unequal. Past this point both operands are non-null and, by
            // the constructor's checks, carry non-null type and Value strings.
            if (null == (object)a || null == (object)b)
                return false;

            return string.Equals(a.mor.type, b.mor.type) && string.Equals(a.mor.Value, b.mor.Value);
        }
        public override bool Equals(object obj)
        {
            // A null or non-ManagedObject argument fails the is test and yields false. The cast
            // selects the Equals(ManagedObject) overload, which forwards to the static comparison
            // with this as the first operand.
            return obj is ManagedObject && Equals((ManagedObject)obj);
        }
        /// <summary>
        /// Both operators route through the static Equals, so they agree with Equals(object) and
        /// GetHashCode, including the null cases.
        /// </summary>
        public static bool operator ==(ManagedObject a, ManagedObject b)
        {
            return Equals(a, b);
        }
        public static bool operator !=(ManagedObject a, ManagedObject b)
        {
            return !Equals(a, b);
        }

        /// <summary>
        /// Reads a single property path of this object through session.PropertyCollector. Returns
        /// the value cast to T, or default(T) when no content in the reply carries a value.
        /// </summary>
        public T GetProperty<T>(string prop)
        {
            Vim25Api.ObjectContent[] objectContent;
            Vim25Api.PropertyFilterSpec pfs;
            Vim25Api.PropertySpec pps;
            int i;
            Vim25Api.DynamicProperty[] dps;

            // Everything, including the final cast to T, sits inside this try. Any failure
            // therefore surfaces as the wrapped exception in the catch.
            try
            {
                // Sends one filter with one object and one path. Setting all = false limits the
                // reply to the path in pathSet, and type is set to mor.type so the property spec
                // applies to this object's type.
                objectContent = session.PropertyCollector.RetrieveProperties
                (
                    new Vim25Api.PropertyFilterSpec[]
                    {
                        pfs = new Vim25Api.PropertyFilterSpec()
                        {
                            objectSet = new Vim25Api.ObjectSpec[]
                            {
                                new Vim25Api.ObjectSpec() { obj = mor }
                            },
                            propSet = new Vim25Api.PropertySpec[]
                            {
                                pps = new Vim25Api.PropertySpec()
                                {
                                    all = false,
                                    pathSet = new string[] { prop },
                                    type = mor.type
                                }
                            }
                        }
                    }
                );

                // objectContent?.Length gives null for a null array, and i < null is false, so a
                // null reply skips the loop. The first content with a non-empty propSet wins, and
                // only its first value is used. The cast unboxes or downcasts the raw object, so a
                // value type must match exactly: a boxed int read as long throws
                // InvalidCastException, which the catch then wraps.
                for (i = 0; i < objectContent?.Length; ++i)
                    if (null != (dps = objectContent[i].propSet) && dps.Length > 0)
                        return (T)dps[0].val;

                // For a value type T this is its zero value, so a caller cannot tell an absent
                // value from a real zero.
                return default(T);
            }
            catch (Exception e)
            {
                // The message joins a fixed code, the property path and the type name with "|^|".
                // For prop "name" on a Datastore, that gives code|^|name|^|Datastore. The original
                // exception is kept as InnerException.
                throw new Exception("ALTERR_VMWAREDATAACCESSHELPER_003|^|" + prop + "|^|" + mor.type, e);
            }
        }

        /// <summary>
        /// Reads several property paths in one RetrievePropertiesEx call and returns a dictionary
        /// keyed by path. Unlike GetProperty, it does no cast, and exceptions from the call
        /// propagate unwrapped.
        /// </summary>
        public Dictionary<string, object> GetProperties(params string[] properties)
        {
            // A null or empty params array is refused, so at least one path is always requested.
            if (null == properties || properties.Length == 0) throw new ArgumentNullException(nameof(properties));

            // Uses the default comparer, which is ordinal and case-sensitive, so keys match the
            // path strings exactly as passed.
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            Vim25Api.RetrieveResult result;

            // Pre-seeds every requested path with null, so the result has a key for each path even
            // when the server returns no value for it. A null entry throws ArgumentNullException.
            // A repeated path makes Dictionary.Add throw ArgumentException, so ("name", "name")
            // fails before any server call.
            foreach (var property in properties)
            {
                if (null == property) throw new ArgumentNullException(nameof(properties));

                dictionary.Add(property, null);
            }

            // RetrieveOptions is left at its defaults. A null RetrieveResult is treated as an
            // error rather than as an empty answer.
            if ((object)(result = session.PropertyCollector.RetrievePropertiesEx(new Vim25Api.PropertyFilterSpec[]
            {
                new Vim25Api.PropertyFilterSpec()
                {
                    // With skip = false the object itself is included in the reply. No traversal
                    // is configured, so only this one object is read.
                    objectSet = new Vim25Api.ObjectSpec[]
                    {
                        new Vim25Api.ObjectSpec() { obj = mor, skip = false }
                    },
                    propSet = new Vim25Api.PropertySpec[]
                    {
                        new Vim25Api.PropertySpec() {  type = mor.type, pathSet = properties }
                    }
                }
            }, new Vim25Api.RetrieveOptions()))
            != null)
            {
                // Results are merged into the pre-seeded dictionary. A content whose propSet is
                // null leaves its paths at null.
                foreach (var objectContent in result.objects)
                {
                    if (objectContent.propSet != null)
                    {
                        foreach (var property in objectContent.propSet)
                        {
                            // The indexer overwrites the seeded null. It would add a new key if a
                            // returned name differed from the requested spelling.
                            dictionary[property.name] = property.val;
                        }
                    }
                }
            }
            else
            {
                // Thrown with a fixed code only and no inner exception, when the call returned
                // null.
                throw new Exception("ALTERR_VMWARETASKHELPER_002");
            }

            // For example, requesting "name" and "parent" when only "name" has a value yields
            // {name: value, parent: null}.
            return dictionary;
        }

        /// <summary>
        /// Typed overload reached from Equals(object). It forwards to the static comparison.
        /// </summary>
        public bool Equals(ManagedObject other)
        {
            return Equals(this, other);
        }

        public override int GetHashCode()
        {
            // Hashes the same two strings that equality compares, so equal wrappers get equal hash
            // codes. Both strings are non-null after construction, so neither GetHashCode call can
            // meet null.
            return ObjectHash.CombineHashCodes(mor.type.GetHashCode(), mor.Value.GetHashCode());
        }
    }

    #region ManagedObjects
    /// <summary>
    /// Wrapper for "MessageBusProxy" references. After the base checks it applies a version gate
    /// and then an exact type check. A reference of another type that passed the base whitelist is
    /// refused here.
    /// </summary>
    public class MessageBusProxy : ManagedObject
    {
        public MessageBusProxy(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            // The version test runs before the type test. On a session where CheckVersion("6.0")
            // is false, this throws NotSupportedException even for a reference of the wrong type;
            // the message reports session.apiMajor and session.apiMinor.
            if (!session.CheckVersion("6.0")) throw new NotSupportedException(string.Format("MessageBusProxy is only supported for version >= 6.0. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
            // String != compares ordinally, so only the exact name passes. A mismatch throws
            // InvalidCastException named after this class.
            if (mor.type != "MessageBusProxy") throw new InvalidCastException(nameof(MessageBusProxy));
        }
    }
    /// <summary>
    /// Derives from Network, so Network's constructor runs between the base checks and the gate
    /// here. The exact-name test then narrows the accepted type to "OpaqueNetwork" alone.
    /// </summary>
    public class OpaqueNetwork : Network
    {
        public OpaqueNetwork(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            // The gate is checked with "5.5"; the same gate-then-type order as the other gated
            // wrappers applies.
            if (!session.CheckVersion("5.5")) throw new NotSupportedException(string.Format("OpaqueNetwork is only supported for version >= 5.5. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
            if (mor.type != "OpaqueNetwork") throw new InvalidCastException(nameof(OpaqueNetwork));
        }
    }
    /// <summary>
    /// No version gate here: only the base checks and an exact type-name check apply, in that
    /// order.
    /// </summary>
    public class OptionManager : ManagedObject
    {
        public OptionManager(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (mor.type != "OptionManager") throw new InvalidCastException(nameof(OptionManager));
        }
    }
    public class OverheadMemoryManager : ManagedObject
    {
        public OverheadMemoryManager(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            // The "6.0" gate fails with NotSupportedException before the type name is compared.
            if (!session.CheckVersion("6.0")) throw new NotSupportedException(string.Format("OverheadMemoryManager is only supported for version >= 6.0. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
            if (mor.type != "OverheadMemoryManager") throw new InvalidCastException(nameof(OverheadMemoryManager));
        }
    }
    public class OvfManager : ManagedObject
    {
        public OvfManager(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            // The "4.0" gate is checked first, so an unsupported session throws before the type
            // name is compared.
            if (!session.CheckVersion("4.0")) throw new NotSupportedException(string.Format("OvfManager is only supported for version >= 4.0. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
            if (mor.type != "OvfManager") throw new InvalidCastException(nameof(OvfManager));
        }
    }
    public class PerformanceManager : ManagedObject
    {
        public PerformanceManager(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (mor.type != "PerformanceManager") throw new InvalidCastException(nameof(PerformanceManager));
        }
    }
    /// <summary>
    /// Unlike most wrappers here, Profile accepts three type names. A reference of type
    /// "ClusterProfile" or "HostProfile" passes this constructor as well as "Profile".
    /// </summary>
    public class Profile : ManagedObject
    {
        public Profile(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("4.0")) throw new NotSupportedException(string.Format("Profile is only supported for version >= 4.0. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
            // Any other name that passed the base whitelist, such as "ProfileManager", is refused
            // here with InvalidCastException.
            switch (mor.type)
            {
                case "Profile":
                case "ClusterProfile":
                case "HostProfile":
                    break;
                default:
                    throw new InvalidCastException(nameof(Profile));
            }
        }
    }
    public class ProfileComplianceManager : ManagedObject
    {
        public ProfileComplianceManager(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("4.0")) throw new NotSupportedException(string.Format("ProfileComplianceManager is only supported for version >= 4.0. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
            if (mor.type != "ProfileComplianceManager") throw new InvalidCastException(nameof(ProfileComplianceManager));
        }
    }
    /// <summary>
    /// Like Profile, this accepts a small set of names: "ProfileManager", "ClusterProfileManager"
    /// and "HostProfileManager" all pass, each only after the "4.0" gate.
    /// </summary>
    public class ProfileManager : ManagedObject
    {
        public ProfileManager(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("4.0")) throw new NotSupportedException(string.Format("ProfileManager is only supported for version >= 4.0. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
            switch (mor.type)
            {
                case "ProfileManager":
                case "ClusterProfileManager":
                case "HostProfileManager":
                    break;
                default:
                    throw new InvalidCastException(nameof(ProfileManager));
            }
        }
    }
    /// <summary>
    /// Only the base checks and an exact "PropertyFilter" match apply; there is no version gate.
    /// </summary>
    public class PropertyFilter : ManagedObject
    {
        public PropertyFilter(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (mor.type != "PropertyFilter") throw new InvalidCastException(nameof(PropertyFilter));
        }
    }
    public class ResourcePlanningManager : ManagedObject
    {
        public ResourcePlanningManager(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("4.0")) throw new NotSupportedException(string.Format("ResourcePlanningManager is only supported for version >= 4.0. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
            if (mor.type != "ResourcePlanningManager") throw new InvalidCastException(nameof(ResourcePlanningManager));
        }
    }
    /// <summary>
    /// Derives from ExtensibleManagedObject, whose constructor runs between the base checks and the
    /// exact "ScheduledTask" test here.
    /// </summary>
    public class ScheduledTask : ExtensibleManagedObject
    {
        public ScheduledTask(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (mor.type != "ScheduledTask") throw new InvalidCastException(nameof(ScheduledTask));
        }
    }
    public class ScheduledTaskManager : ManagedObject
    {
        public ScheduledTaskManager(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (mor.type != "ScheduledTaskManager") throw new InvalidCastException(nameof(ScheduledTaskManager));
        }
    }
    public class ServiceManager : ManagedObject
    {
        public ServiceManager(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            // The "5.1" gate runs before the exact type check.
            if (!session.CheckVersion("5.1")) throw new NotSupportedException(string.Format("ServiceManager is only supported for version >= 5.1. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
            if (mor.type != "ServiceManager") throw new InvalidCastException(nameof(ServiceManager));
        }
    }
    public class SessionManager : ManagedObject
    {
        public SessionManager(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (mor.type != "SessionManager") throw new InvalidCastException(nameof(SessionManager));
        }
    }
    public class SimpleCommand : ManagedObject
    {
        public SimpleCommand(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("5.1")) throw new NotSupportedException(string.Format("SimpleCommand is only supported for version >= 5.1. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
            if (mor.type != "SimpleCommand") throw new InvalidCastException(nameof(SimpleCommand));
        }
    }
    /// <summary>
    /// Derives from Folder, so Folder's constructor runs before the "5.0" gate. The exact
    /// "StoragePod" check then runs last.
    /// </summary>
    public class StoragePod : Folder
    {
        public StoragePod(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("5.0")) throw new NotSupportedException(string.Format("StoragePod is only supported for version >= 5.0. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
            if (mor.type != "StoragePod") throw new InvalidCastException(nameof(StoragePod));
        }
    }
    public class StorageResourceManager : ManagedObject
    {
        public StorageResourceManager(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            // The "4.1" gate is checked before the type name.
            if (!session.CheckVersion("4.1")) throw new NotSupportedException(string.Format("StorageResourceManager is only supported for version >= 4.1. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
            if (mor.type != "StorageResourceManager") throw new InvalidCastException(nameof(StorageResourceManager));
        }
    }
    /// <summary>
    /// Derives from HistoryCollector, whose constructor runs first. Only the exact
    /// "TaskHistoryCollector" name passes this final check.
    /// </summary>
    public class TaskHistoryCollector : HistoryCollector
    {
        public TaskHistoryCollector(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (mor.type != "TaskHistoryCollector") throw new InvalidCastException(nameof(TaskHistoryCollector));
        }
    }
    public class TaskManager : ManagedObject
    {
        public TaskManager(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (mor.type != "TaskManager") throw new InvalidCastException(nameof(TaskManager));
        }
    }
    public class UserDirectory : ManagedObject
    {
        public UserDirectory(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (mor.type != "UserDirectory") throw new InvalidCastException(nameof(UserDirectory));
        }
    }
    /// <summary>
    /// Derives from ResourcePool, whose constructor runs before the "4.0" gate. The exact
    /// "VirtualApp" test follows the gate.
    /// </summary>
    public class VirtualApp : ResourcePool
    {
        public VirtualApp(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("4.0")) throw new NotSupportedException(string.Format("VirtualApp is only supported for version >= 4.0. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
            if (mor.type != "VirtualApp") throw new InvalidCastException(nameof(VirtualApp));
        }
    }
    public class VirtualizationManager : ManagedObject
    {
        public VirtualizationManager(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (mor.type != "VirtualizationManager") throw new InvalidCastException(nameof(VirtualizationManager));
        }
    }
    public class VirtualMachineCompatibilityChecker : ManagedObject
    {
        public VirtualMachineCompatibilityChecker(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            // The "4.0" gate, then the exact type check, as in the other gated wrappers.
            if (!session.CheckVersion("4.0")) throw new NotSupportedException(string.Format("VirtualMachineCompatibilityChecker is only supported for version >= 4.0. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
            if (mor.type != "VirtualMachineCompatibilityChecker") throw new InvalidCastException(nameof(VirtualMachineCompatibilityChecker));
        }
    }
    public class VirtualMachineProvisioningChecker : ManagedObject
    {
        public VirtualMachineProvisioningChecker(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("4.0")) throw new NotSupportedException(string.Format("VirtualMachineProvisioningChecker is only supported for version >= 4.0. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
            if (mor.type != "VirtualMachineProvisioningChecker") throw new InvalidCastException(nameof(VirtualMachineProvisioningChecker));
        }
    }
    /// <summary>
    /// Derives from DistributedVirtualSwitch, whose constructor runs first. The "4.0" gate and then
    /// the exact-name check follow.
    /// </summary>
    public class VmwareDistributedVirtualSwitch : DistributedVirtualSwitch
    {
        public VmwareDistributedVirtualSwitch(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("4.0")) throw new NotSupportedException(string.Format("VmwareDistributedVirtualSwitch is only supported for version >= 4.0. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
            if (mor.type != "VmwareDistributedVirtualSwitch") throw new InvalidCastException(nameof(VmwareDistributedVirtualSwitch));
        }
    }
    public class VRPResourceManager : ManagedObject
    {
        public VRPResourceManager(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            // The "6.0" gate fails before the type name is compared.
            if (!session.CheckVersion("6.0")) throw new NotSupportedException(string.Format("VRPResourceManager is only supported for version >= 6.0. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
            if (mor.type != "VRPResourceManager") throw new InvalidCastException(nameof(VRPResourceManager));
        }
    }
    public class VsanUpgradeSystem : ManagedObject
    {
        public VsanUpgradeSystem(Vim25Api.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            // The "6.0" gate, then the exact "VsanUpgradeSystem" check.
            if (!session.CheckVersion("6.0")) throw new NotSupportedException(string.Format("VsanUpgradeSystem is only supported for version >= 6.0. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
            if (mor.type != "VsanUpgradeSystem") throw new InvalidCastException(nameof(VsanUpgradeSystem));
        }
    }
    #endregion ManagedObjects
}
