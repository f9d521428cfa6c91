/*
 * Keeps an in-memory cache of vSphere inventory entities, keyed by the Value string of each
 * managed object reference, and fills it from property retrievals. Populate opens a VmwareSession
 * on first use, builds a recursive container view over the root folder for the types named in a
 * text spec, and pages through the property collector's results. FilterUpdated hands each returned
 * object's property set first to the listener shared by all entities, then to one or two
 * type-specific listeners, chosen by the reference's type string. Those listeners turn referenced
 * objects into cached entities through GetOrCreate, so entities link to each other. Callers read
 * the cache with Get<T> or by enumerating, and Dispose closes the session.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Vmware.vSphere;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Vim25Api;

namespace Lannoto.Providers.Vmware.HostEnvironment
{
    /// <summary>
    /// Enumerating yields the cached entities, including ones that were only referenced by another
    /// object and never retrieved themselves. Those entries are created by GetOrCreate and get
    /// their properties only if the object itself shows up in a later result page or Populate call.
    /// </summary>
    public class EnvironmentDiscovery : IEnumerable<ManagedEntity>, IDisposable
    {
        /// <summary>
        /// TypeNameHandling.All writes a $type entry with each object's .NET type name into the
        /// JSON. The resolver below orders properties by name and decides which of them are
        /// written.
        /// </summary>
        private static readonly JsonSerializer serializer = new JsonSerializer
        {
            TypeNameHandling = TypeNameHandling.All
            ,
            Formatting = Formatting.Indented
            ,
            ContractResolver = ShouldSerializeContractResolver.Instance
        };

        /// <summary>
        /// Stateless, so the single static Instance is shared by the static serializer; the private
        /// constructor keeps that the only instance.
        /// </summary>
        private class ShouldSerializeContractResolver : DefaultContractResolver
        {
            private ShouldSerializeContractResolver()
            {
            }

            /// <summary>
            /// The sorting is what puts a property directly before its "Specified" companion. For
            /// example, "enabled" is followed by "enabledSpecified", and the last branch relies on
            /// that pairing.
            /// </summary>
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                // Sorting uses the default string comparison. A property whose name extends the
                // base name, such as "enabledMode", can sort between "enabled" and
                // "enabledSpecified", and the pairing check then does not match.
                var list = base.CreateProperties(type, memberSerialization).OrderBy(x => x.PropertyName).ToArray();
                for (int i = 0; i < list.Length; i++)
                {
                    var property = list[i];
                    // Only bool, DateTime, double, float, sbyte, short, long and int take the
                    // value-type branches. Every other property type, including decimal, byte and
                    // the unsigned integers, falls into the null check on the next line.
                    if (!(property.PropertyType == typeof(Boolean) || property.PropertyType == typeof(DateTime) || property.PropertyType == typeof(Double) || property.PropertyType == typeof(Single) || property.PropertyType == typeof(SByte) || property.PropertyType == typeof(Int16) || property.PropertyType == typeof(Int64) || property.PropertyType == typeof(Int32)))
                    {
                        // Here the lambda's i is the object being serialized, not the loop index.
                        // The property is written only when its current value is non-null, so null
                        // references drop out of the JSON.
                        property.ShouldSerialize = i => property.ValueProvider.GetValue(i) != null;
                    }
                    else if (property.AttributeProvider.GetAttributes(true).OfType<System.Xml.Serialization.XmlIgnoreAttribute>().Any())
                    {
                        // A listed value type marked XmlIgnore is never written, whatever its
                        // value. The attribute is checked only for these value types;
                        // reference-typed properties are handled by the null check above.
                        property.ShouldSerialize = _ => false;
                    }
                    else if (i + 1 < list.Length)
                    {
                        // property and nextProperty are declared inside the loop body, so each
                        // ShouldSerialize closure captures its own pair and not the last one
                        // iterated.
                        var nextProperty = list[i + 1];
                        // The base name plus "Specified" must match exactly and the companion must
                        // be a bool. A nullable bool companion does not match typeof(Boolean) and
                        // leaves the property with default serialization.
                        if (nextProperty.PropertyType == typeof(Boolean) && nextProperty.PropertyName == property.PropertyName + "Specified")
                        {

                            // The value property is written only when its companion flag is true.
                            // With enabled = false and enabledSpecified = false, "enabled" is
                            // omitted; with the flag set it is written, even when the value is
                            // false. Value-type properties without a companion keep the default
                            // and are always written.
                            property.ShouldSerialize = i =>
                            {
                                // This defaults to not written, so a companion that returns null
                                // or a non-bool hides the value.
                                var enabled = false;

                                {
                                    var value = nextProperty.ValueProvider.GetValue(i);

                                    if (value is Boolean)
                                    {
                                        enabled = (Boolean)value;
                                    }
                                }

                                return enabled;
                            };
                        }
                    }
                }
                // The sorted array is returned as the IList, so Json.NET writes properties
                // alphabetically rather than in declaration order.
                return list;
            }

            public static readonly ShouldSerializeContractResolver Instance = new ShouldSerializeContractResolver();
        }

        /// <summary>
        /// Looks up by the reference's Value string alone. It returns null both when nothing is
        /// cached under that key and when the cached entity is not a T, because "as" yields null on
        /// a type mismatch.
        /// </summary>
        public T Get<T>(string managedObjectReference) where T : ManagedEntity
        {
            if (!entities.TryGetValue(managedObjectReference, out ManagedEntity e))
            {
                return null;
            }
            return e as T;
        }

        /// <summary>
        /// Builds a text form: the type name on the first line, then the content. For a
        /// ManagedObjectReference of type "Folder" with Value "f1" it gives
        /// "Folder\n&lt;&lt;f1&gt;&gt;". Any other non-array, non-primitive object gets the
        /// indented JSON from the serializer above.
        /// </summary>
        private static string RepresentObject(object o)
        {
            if (o is null)
            {
                return "<<NULL>>";
            }

            // The invariant culture keeps numbers and dates in the JSON independent of the
            // machine's regional settings.
            using (StringWriter sw = new StringWriter(CultureInfo.InvariantCulture))
            {
                Type t = o.GetType();
                // The object is serialized before the branch is chosen, so the JSON is produced
                // even for primitives and references, whose output does not use it.
                serializer.Serialize(sw, o, t);
                // A reference array is listed one element per line, indented four spaces. Two
                // elements of types A and B with values a1 and b1 give
                // "ManagedObjectReference[]\n[\n    A:<<a1>>\n    B:<<b1>>\n]", and an empty array
                // gives "ManagedObjectReference[]\n[]". Other arrays fall back to their JSON.
                return !t.IsArray
                    ? t.IsPrimitive
                        ? $"{t.Name}\n{o}"
                        : t.Name == "ManagedObjectReference"
                            ? $"{((ManagedObjectReference)o).type}\n<<{((ManagedObjectReference)o).Value}>>"
                            : $"{t.Name}\n{sw}"
                    : t.Name == "ManagedObjectReference[]"
                    ? ((ManagedObjectReference[])o).Length == 0 ? $"{t.Name}\n[]" : ((ManagedObjectReference[])o).Aggregate(new StringBuilder(t.Name).Append("\n["), (y, v) => y.Append("\n    ").Append(v.type).Append(":<<").Append(v.Value).Append(">>")).Append("\n]").ToString()
                    : $"{t.Name}\n{sw}";
            }
        }

        /// <summary>
        /// Enumerates the dictionary's live values. Calling Populate while an enumeration is in
        /// progress adds entries, and the Dictionary enumerator then throws
        /// InvalidOperationException on its next step.
        /// </summary>
        public IEnumerator<ManagedEntity> GetEnumerator()
        {
            return entities.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// The cache is keyed by the reference's Value string only, without its type. GetOrCreate
        /// and Get&lt;T&gt; both use that key, and an entry is never removed once added.
        /// </summary>
        private readonly Dictionary<string, ManagedEntity> entities = new Dictionary<string, ManagedEntity>();

        private readonly String vSphereAddress;

        private readonly String username;

        private readonly String password;

        /// <summary>
        /// This is null when the caller passed null or an empty list. It is handed unchanged to
        /// VmwareSession.
        /// </summary>
        private readonly List<int> ports;

        /// <summary>
        /// This is not validated and may be null; it is passed to VmwareSession as given.
        /// </summary>
        private readonly string ssoAddress;

        private readonly string ssoCertificatePath;

        private readonly string ssoCertificatePrivateKeyPassword;

        private readonly bool ssoUseDefaultCertificate;

        /// <summary>
        /// Access the underlaying vCenter/ESXi session
        /// </summary>
        public VmwareSession s;

        /// <summary>
        /// This is stored for the lifetime of the object.
        /// </summary>
        private readonly ILogProvider logProvider;

        /// <summary>
        /// The address and username must hold non-whitespace text, and the password must be
        /// non-null but may be empty. The ArgumentNullException for the first two is thrown for
        /// blank strings as well as for null.
        /// </summary>
        public EnvironmentDiscovery(string vSphereAddress, string ssoAddress, String username, String password, List<int> ports, ILogProvider logProvider, string ssoCertificatePath = "", string ssoCertificatePrivateKeyPassword = "", bool ssoUseDefaultCertificate = true)
        {
            if (String.IsNullOrWhiteSpace(vSphereAddress))
            {
                throw new ArgumentNullException(nameof(vSphereAddress));
            }

            this.vSphereAddress = vSphereAddress;
            if (String.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentNullException(nameof(username));
            }

            this.username = username;
            this.password = password ?? throw new ArgumentNullException(nameof(password));
            // With null ports, the conditional access yields null, null == 0 is false, and ports
            // stays null. Only an empty list is turned into null, so both mean "no ports" from
            // here on.
            if (ports?.Count == 0)
            {
                ports = null;
            }

            this.ports = ports;
            this.ssoAddress = ssoAddress;

            //none of these below should be ever null in normal use (hosting providers service), only when installed manually or used remotely this can possibly be null
            this.ssoCertificatePath = ssoCertificatePath ?? String.Empty;
            this.ssoCertificatePrivateKeyPassword = ssoCertificatePrivateKeyPassword ?? String.Empty;
            this.ssoUseDefaultCertificate = ssoUseDefaultCertificate;
            // No connection is made here. The session is created on the first Populate call.
            this.logProvider = logProvider;
        }

        /// <summary>
        /// Returns the single cached entity for a reference and creates it on first sight, so every
        /// listener that resolves the same Value gets the same instance. This needs s to be set,
        /// which Populate does before any listener runs.
        /// </summary>
        private ManagedEntity GetOrCreate(ManagedObjectReference mor)
        {
            if (mor is null)
            {
                return null;
            }

            if (entities.TryGetValue(mor.Value, out ManagedEntity e))
            {
                return e;
            }

            // The casts the listeners apply to the result, such as (Folder) or Cast<Datastore>(),
            // succeed only if Construct returns the subtype that matches the reference. Otherwise
            // they throw InvalidCastException.
            e = ManagedObject.Construct<ManagedEntity>(mor, s);

            // Add cannot fail on a duplicate here because the lookup above returned false for this
            // key.
            entities.Add(mor.Value, e);

            return e;
        }

        /// <summary>
        /// Like every listener below, this copies only the property names it knows onto obj and
        /// ignores the rest of the change set. A null change set, such as an object returned
        /// without properties, leaves obj untouched.
        /// </summary>
        private void StoragePodUpdated_listener(StoragePod obj, DynamicProperty[] changeSet)
        {
            if (changeSet is null)
            {
                return;
            }

            foreach (var t in changeSet)
            {
                switch (t.name)
                {
                    case "podStorageDrsEntry":
                        obj.podStorageDrsEntry = (PodStorageDrsEntry)t.val;
                        break;
                    case "summary":
                        obj.summary = (StoragePodSummary)t.val;
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Reference-valued properties are turned into cached entities through GetOrCreate.
        /// Snapshots are built with a fresh Construct call on each update and are not cached.
        /// </summary>
        private void VirtualMachineUpdated_listener(VirtualMachine obj, DynamicProperty[] changeSet)
        {
            if (changeSet is null)
            {
                return;
            }

            foreach (var t in changeSet)
            {
                switch (t.name)
                {
                    // This sets only the uuid on an existing config or on a new empty one. Entries
                    // are applied in array order, so if a whole "config" comes later in the same
                    // set it replaces this object, uuid included.
                    case "config.uuid":
                        (obj.config ??= new VirtualMachineConfigInfo()).uuid = (string)t.val;
                        break;
                    case "capability":
                        obj.capability = (VirtualMachineCapability)t.val;
                        break;
                    case "config":
                        obj.config = (VirtualMachineConfigInfo)t.val;
                        break;
                    case "datastore":
                        // A null array stays null. Each reference is resolved through the cache,
                        // and Cast throws if a cached entity under that Value is not a Datastore.
                        obj.datastore = ((ManagedObjectReference[])t.val)?.Select(x => GetOrCreate(x)).Cast<Datastore>().ToArray();
                        break;
                    case "guest":
                        obj.guest = (GuestInfo)t.val;
                        break;
                    case "guestHeartbeatStatus":
                        obj.guestHeartbeatStatus = (ManagedEntityStatus)t.val;
                        break;
                    case "layoutEx":
                        obj.layoutEx = (VirtualMachineFileLayoutEx)t.val;
                        break;
                    case "network":
                        obj.network = ((ManagedObjectReference[])t.val)?.Select(x => GetOrCreate(x)).Cast<Network>().ToArray();
                        break;
                    case "parentVApp":
                        obj.parentVApp = GetOrCreate((ManagedObjectReference)t.val);
                        break;
                    case "resourceConfig":
                        obj.resourceConfig = (ResourceConfigSpec)t.val;
                        break;
                    case "resourcePool":
                        obj.resourcePool = (ResourcePool)GetOrCreate((ManagedObjectReference)t.val);
                        break;
                    case "rootSnapshot":
                        // These snapshot objects are not added to the entity cache, so each update
                        // produces new instances.
                        obj.rootSnapshot = ((ManagedObjectReference[])t.val)?.Select(x => ManagedObject.Construct<VirtualMachineSnapshot>(x, s)).ToArray();
                        break;
                    case "runtime":
                        obj.runtime = (VirtualMachineRuntimeInfo)t.val;
                        break;
                    case "snapshot":
                        obj.snapshot = (VirtualMachineSnapshotInfo)t.val;
                        break;
                    case "storage":
                        obj.storage = (VirtualMachineStorageInfo)t.val;
                        break;
                    case "summary":
                        obj.summary = (VirtualMachineSummary)t.val;
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// It is called for VirtualApp objects after ResourcePoolUpdated_listener, because a
        /// VirtualApp also takes the resource pool properties.
        /// </summary>
        private void VirtualAppUpdated_listener(VirtualApp obj, DynamicProperty[] changeSet)
        {
            if (changeSet is null)
            {
                return;
            }

            foreach (var t in changeSet)
            {
                switch (t.name)
                {
                    case "childLink":
                        // These link records are plain data and are stored as received, without
                        // cache resolution.
                        obj.childLink = (VirtualAppLinkInfo[])t.val;
                        break;
                    case "datastore":
                        obj.datastore = ((ManagedObjectReference[])t.val)?.Select(x => GetOrCreate(x)).Cast<Datastore>().ToArray();
                        break;
                    case "network":
                        obj.network = ((ManagedObjectReference[])t.val)?.Select(x => GetOrCreate(x)).Cast<Network>().ToArray();
                        break;
                    case "parentFolder":
                        obj.parentFolder = (Folder)GetOrCreate((ManagedObjectReference)t.val);
                        break;
                    case "parentVApp":
                        obj.parentVApp = GetOrCreate((ManagedObjectReference)t.val);
                        break;
                    case "vAppConfig":
                        obj.vAppConfig = (VAppConfigInfo)t.val;
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// This is used for both ResourcePool and VirtualApp references. Child pools and virtual
        /// machines are resolved through the cache, so they link to the same instances that
        /// FilterUpdated fills.
        /// </summary>
        private void ResourcePoolUpdated_listener(ResourcePool obj, DynamicProperty[] changeSet)
        {
            if (changeSet is null)
            {
                return;
            }

            foreach (var t in changeSet)
            {
                switch (t.name)
                {
                    case "childConfiguration":
                        obj.childConfiguration = (ResourceConfigSpec[])t.val;
                        break;
                    case "config":
                        obj.config = (ResourceConfigSpec)t.val;
                        break;
                    case "owner":
                        // The owner is cast to ComputeResource, so it also accepts cluster
                        // entities if Construct returns them as a ComputeResource subtype.
                        obj.owner = (ComputeResource)GetOrCreate((ManagedObjectReference)t.val);
                        break;
                    case "resourcePool":
                        obj.resourcePool = ((ManagedObjectReference[])t.val)?.Select(x => GetOrCreate(x)).Cast<ResourcePool>().ToArray();
                        break;
                    case "runtime":
                        obj.runtime = (ResourcePoolRuntimeInfo)t.val;
                        break;
                    case "summary":
                        obj.summary = (ResourcePoolSummary)t.val;
                        break;
                    case "vm":
                        obj.vm = ((ManagedObjectReference[])t.val)?.Select(x => GetOrCreate(x)).Cast<VirtualMachine>().ToArray();
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// The datastore browser is constructed directly on each update. Datastores, networks and
        /// VMs are shared cache entries.
        /// </summary>
        private void HostSystemUpdated_listener(HostSystem obj, DynamicProperty[] changeSet)
        {
            if (changeSet is null)
            {
                return;
            }

            foreach (var t in changeSet)
            {
                switch (t.name)
                {
                    case "capability":
                        obj.capability = (HostCapability)t.val;
                        break;
                    case "config":
                        obj.config = (HostConfigInfo)t.val;
                        break;
                    case "configManager":
                        obj.configManager = (HostConfigManager)t.val;
                        break;
                    case "datastore":
                        obj.datastore = ((ManagedObjectReference[])t.val)?.Select(x => GetOrCreate(x)).Cast<Datastore>().ToArray();
                        break;
                    case "datastoreBrowser":
                        // A fresh browser object is made on each update and is not cached, unlike
                        // the entity-valued properties.
                        obj.datastoreBrowser = ManagedObject.Construct<HostDatastoreBrowser>((ManagedObjectReference)t.val, s);
                        break;
                    case "hardware":
                        obj.hardware = (HostHardwareInfo)t.val;
                        break;
                    case "licensableResource":
                        obj.licensableResource = (HostLicensableResourceInfo)t.val;
                        break;
                    case "network":
                        obj.network = ((ManagedObjectReference[])t.val)?.Select(x => GetOrCreate(x)).Cast<Network>().ToArray();
                        break;
                    case "runtime":
                        obj.runtime = (HostRuntimeInfo)t.val;
                        break;
                    case "summary":
                        obj.summary = (HostListSummary)t.val;
                        break;
                    case "systemResources":
                        obj.systemResources = (HostSystemResourceInfo)t.val;
                        break;
                    case "vm":
                        obj.vm = ((ManagedObjectReference[])t.val)?.Select(x => GetOrCreate(x)).Cast<VirtualMachine>().ToArray();
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// It is also called for StoragePod objects, before StoragePodUpdated_listener, so a
        /// storage pod gets both its folder children and its pod-specific data.
        /// </summary>
        private void FolderUpdated_listener(Folder obj, DynamicProperty[] changeSet)
        {
            if (changeSet is null)
            {
                return;
            }

            foreach (var t in changeSet)
            {
                switch (t.name)
                {
                    case "childEntity":
                        // Children are resolved through the cache without a narrower cast, so
                        // mixed child types such as folders, VMs and datacenters are all accepted.
                        obj.childEntity = ((ManagedObjectReference[])t.val)?.Select(x => GetOrCreate(x)).Cast<ManagedEntity>().ToArray();
                        break;
                    case "childType":
                        obj.childType = (String[])t.val;
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// It is also called for DistributedVirtualPortgroup and OpaqueNetwork references, which
        /// get the common network properties here.
        /// </summary>
        private void NetworkUpdated_listener(Network obj, DynamicProperty[] changeSet)
        {
            if (changeSet is null)
            {
                return;
            }

            foreach (var t in changeSet)
            {
                switch (t.name)
                {
                    case "host":
                        obj.host = ((ManagedObjectReference[])t.val)?.Select(x => GetOrCreate(x)).Cast<HostSystem>().ToArray();
                        break;
                    case "summary":
                        obj.summary = (NetworkSummary)t.val;
                        break;
                    case "vm":
                        obj.vm = ((ManagedObjectReference[])t.val)?.Select(x => GetOrCreate(x)).Cast<VirtualMachine>().ToArray();
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// The host mounts are stored as data records as received. Only the VM list is resolved
        /// through the cache.
        /// </summary>
        private void DatastoreUpdated_listener(Datastore obj, DynamicProperty[] changeSet)
        {
            if (changeSet is null)
            {
                return;
            }

            foreach (var t in changeSet)
            {
                switch (t.name)
                {
                    case "browser":
                        // The datastore's browser is constructed directly and is not cached, like
                        // the host's.
                        obj.browser = ManagedObject.Construct<HostDatastoreBrowser>((ManagedObjectReference)t.val, s);
                        break;
                    case "capability":
                        obj.capability = (DatastoreCapability)t.val;
                        break;
                    case "host":
                        obj.host = (DatastoreHostMount[])t.val;
                        break;
                    case "info":
                        obj.info = (DatastoreInfo)t.val;
                        break;
                    case "iormConfiguration":
                        obj.iormConfiguration = (StorageIORMInfo)t.val;
                        break;
                    case "summary":
                        obj.summary = (DatastoreSummary)t.val;
                        break;
                    case "vm":
                        obj.vm = ((ManagedObjectReference[])t.val)?.Select(x => GetOrCreate(x)).Cast<VirtualMachine>().ToArray();
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// This runs after NetworkUpdated_listener for the same object, so a portgroup carries both
        /// the network and the portgroup fields.
        /// </summary>
        private void DistributedVirtualPortgroupUpdated_listener(DistributedVirtualPortgroup obj, DynamicProperty[] changeSet)
        {
            if (changeSet is null)
            {
                return;
            }

            foreach (var t in changeSet)
            {
                switch (t.name)
                {
                    case "config":
                        obj.config = (DVPortgroupConfigInfo)t.val;
                        break;
                    case "key":
                        obj.key = (String)t.val;
                        break;
                    case "portKeys":
                        obj.portKeys = (String[])t.val;
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// It is called for both DistributedVirtualSwitch and VmwareDistributedVirtualSwitch
        /// references. Portgroups are resolved through the cache as DistributedVirtualPortgroup.
        /// </summary>
        private void DistributedVirtualSwitchUpdated_listener(DistributedVirtualSwitch obj, DynamicProperty[] changeSet)
        {
            if (changeSet is null)
            {
                return;
            }

            foreach (var t in changeSet)
            {
                switch (t.name)
                {
                    case "capability":
                        obj.capability = (DVSCapability)t.val;
                        break;
                    case "config":
                        obj.config = (DVSConfigInfo)t.val;
                        break;
                    case "networkResourcePool":
                        obj.networkResourcePool = (DVSNetworkResourcePool[])t.val;
                        break;
                    case "portgroup":
                        obj.portgroup = ((ManagedObjectReference[])t.val)?.Select(x => GetOrCreate(x)).Cast<DistributedVirtualPortgroup>().ToArray();
                        break;
                    case "runtime":
                        obj.runtime = (DVSRuntimeInfo)t.val;
                        break;
                    case "summary":
                        obj.summary = (DVSSummary)t.val;
                        break;
                    case "uuid":
                        obj.uuid = (String)t.val;
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// The four root folders are resolved through the cache, so a folder listed here is the
        /// same instance later filled from its own result entry.
        /// </summary>
        private void DatacenterUpdated_listener(Datacenter obj, DynamicProperty[] changeSet)
        {
            if (changeSet is null)
            {
                return;
            }

            foreach (var t in changeSet)
            {
                switch (t.name)
                {
                    case "configuration":
                        obj.configuration = (DatacenterConfigInfo)t.val;
                        break;
                    case "datastore":
                        obj.datastore = ((ManagedObjectReference[])t.val)?.Select(x => GetOrCreate(x)).Cast<Datastore>().ToArray();
                        break;
                    case "datastoreFolder":
                        obj.datastoreFolder = (Folder)GetOrCreate((ManagedObjectReference)t.val);
                        break;
                    case "hostFolder":
                        obj.hostFolder = (Folder)GetOrCreate((ManagedObjectReference)t.val);
                        break;
                    case "network":
                        obj.network = ((ManagedObjectReference[])t.val)?.Select(x => GetOrCreate(x)).Cast<Network>().ToArray();
                        break;
                    case "networkFolder":
                        obj.networkFolder = (Folder)GetOrCreate((ManagedObjectReference)t.val);
                        break;
                    case "vmFolder":
                        obj.vmFolder = (Folder)GetOrCreate((ManagedObjectReference)t.val);
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// It serves both standalone compute resources and clusters. Hosts, datastores, networks
        /// and the root pool are linked through the cache.
        /// </summary>
        private void ComputeResourceUpdated_listener(ComputeResource obj, DynamicProperty[] changeSet)
        {
            if (changeSet is null)
            {
                return;
            }

            foreach (var t in changeSet)
            {
                switch (t.name)
                {
                    case "configurationEx":
                        obj.configurationEx = (ComputeResourceConfigInfo)t.val;
                        break;
                    case "datastore":
                        obj.datastore = ((ManagedObjectReference[])t.val)?.Select(x => GetOrCreate(x)).Cast<Datastore>().ToArray();
                        break;
                    case "environmentBrowser":
                        // This environment browser is built fresh each time and not cached.
                        obj.environmentBrowser = ManagedObject.Construct<EnvironmentBrowser>((ManagedObjectReference)t.val, s);
                        break;
                    case "host":
                        obj.host = ((ManagedObjectReference[])t.val)?.Select(x => GetOrCreate(x)).Cast<HostSystem>().ToArray();
                        break;
                    case "network":
                        obj.network = ((ManagedObjectReference[])t.val)?.Select(x => GetOrCreate(x)).Cast<Network>().ToArray();
                        break;
                    case "resourcePool":
                        // The root resource pool is resolved through the shared cache, so it is the
                        // same instance as any cached pool with the same reference.
                        obj.resourcePool = (ResourcePool)GetOrCreate((ManagedObjectReference)t.val);
                        break;
                    case "summary":
                        obj.summary = (ComputeResourceSummary)t.val;
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// This runs for every retrieved object before its type-specific listener. It handles the
        /// properties common to all managed entities, plus the custom field ones grouped below.
        /// </summary>
        private void EntityUpdated_listener(ManagedEntity obj, DynamicProperty[] changeSet)
        {
            if (changeSet is null)
            {
                return;
            }

            foreach (var t in changeSet)
            {
                switch (t.name)
                {
                    case "alarmActionsEnabled":
                        // A nullable cast is used, so an absent value stays null instead of
                        // failing the unboxing.
                        obj.alarmActionsEnabled = (Boolean?)t.val;
                        break;
                    case "configIssue":
                        obj.configIssue = (Event[])t.val;
                        break;
                    case "configStatus":
                        obj.configStatus = (ManagedEntityStatus)t.val;
                        break;
                    case "customValue":
                        obj.customValue = (CustomFieldValue[])t.val;
                        break;
                    case "declaredAlarmState":
                        obj.declaredAlarmState = (AlarmState[])t.val;
                        break;
                    case "disabledMethod":
                        obj.disabledMethod = (String[])t.val;
                        break;
                    case "effectiveRole":
                        obj.effectiveRole = (Int32[])t.val;
                        break;
                    // Resolving the parent through the cache is what links entities into a tree.
                    // The parent may be created here as an empty entry before its own properties
                    // arrive.
                    case "parent":
                        obj.parent = GetOrCreate((ManagedObjectReference)t.val);
                        break;
                    case "permission":
                        obj.permission = (Permission[])t.val;
                        break;
                    case "recentTask":
                        // Tasks are constructed directly and are not cached, so each update
                        // replaces the array with new instances.
                        obj.recentTask = ((ManagedObjectReference[])t.val)?.Select(x => ManagedObject.Construct<Task>(x, s)).ToArray();
                        break;
                    case "tag":
                        obj.tag = (Tag[])t.val;
                        break;
                    case "triggeredAlarmState":
                        obj.triggeredAlarmState = (AlarmState[])t.val;
                        break;
                    // FieldValue
                    case "availableField":
                        obj.availableField = (CustomFieldDef[])t.val;
                        break;
                    case "value": 
                        obj.value = (CustomFieldValue[])t.val;
                        break;
                    // ManagedEntity
                    case "name":
                        obj.name = (String)t.val;
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Dispatches by the reference's type string, not by the .NET type of the cached object.
        /// Types not listed, and any unknown type, get only the common properties.
        /// </summary>
        private void FilterUpdated(ObjectContent[] objectSet)
        {
            if (objectSet is null)
            {
                return;
            }

            foreach (var o in objectSet)
            {
                // This finds or creates the cached entity, so objects already created as mere
                // references get their properties filled here.
                var e = GetOrCreate(o.obj);

                // The common properties are applied first. A type-specific listener that handles a
                // property of the same name, such as "summary" or "config", then writes over it on
                // the same object.
                EntityUpdated_listener(e, o.propSet);
                // The casts below require the cached object to be of the matching subtype. A
                // mismatch throws InvalidCastException and stops processing of the rest of the
                // page.
                switch (e.mor.type)
                {
                    case "ComputeResource":
                        ComputeResourceUpdated_listener((ComputeResource)e, o.propSet);
                        break;

                    // Clusters share the compute resource listener; no cluster-specific properties
                    // are applied.
                    case "ClusterComputeResource":
                        ComputeResourceUpdated_listener((ComputeResource)e, o.propSet);
                        break;

                    case "Datacenter":
                        DatacenterUpdated_listener((Datacenter)e, o.propSet);
                        break;

                    case "Datastore":
                        DatastoreUpdated_listener((Datastore)e, o.propSet);
                        break;

                    case "DistributedVirtualSwitch":
                        DistributedVirtualSwitchUpdated_listener((DistributedVirtualSwitch)e, o.propSet);
                        break;
                    case "VmwareDistributedVirtualSwitch":
                        DistributedVirtualSwitchUpdated_listener((DistributedVirtualSwitch)e, o.propSet);
                        break;

                    case "Folder":
                        FolderUpdated_listener((Folder)e, o.propSet);
                        break;
                    // A storage pod is handled as a folder first, for its children, then as a pod.
                    case "StoragePod":
                        FolderUpdated_listener((Folder)e, o.propSet);
                        StoragePodUpdated_listener((StoragePod)e, o.propSet);
                        break;

                    case "HostSystem":
                        HostSystemUpdated_listener((HostSystem)e, o.propSet);
                        break;

                    case "Network":
                        NetworkUpdated_listener((Network)e, o.propSet);
                        break;
                    // A portgroup takes the generic network properties first, then its own key,
                    // ports and config.
                    case "DistributedVirtualPortgroup":
                        NetworkUpdated_listener((Network)e, o.propSet);
                        DistributedVirtualPortgroupUpdated_listener((DistributedVirtualPortgroup)e, o.propSet);
                        break;
                    case "OpaqueNetwork":
                        NetworkUpdated_listener((Network)e, o.propSet);
                        break;

                    case "ResourcePool":
                        ResourcePoolUpdated_listener((ResourcePool)e, o.propSet);
                        break;
                    // A vApp is handled as a resource pool first, then gets its vApp-specific
                    // properties.
                    case "VirtualApp":
                        ResourcePoolUpdated_listener((ResourcePool)e, o.propSet);
                        VirtualAppUpdated_listener((VirtualApp)e, o.propSet);
                        break;

                    case "VirtualMachine":
                        VirtualMachineUpdated_listener((VirtualMachine)e, o.propSet);
                        break;

                    // Any other type keeps only what EntityUpdated_listener applied.
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Reads the properties that specString names (see BuildFilterSpec) for every object of
        /// the named types in the whole inventory, page by page, and applies them to the cache. The
        /// session is opened on first use and kept for later calls; the view is destroyed again.
        /// </summary>
        public void Populate(string specString)
        {
            // The check runs before the session is created, so a null spec opens no connection.
            if (specString == null)
            {
                throw new ArgumentNullException(nameof(specString));
            }

            if (s == null)
            {
                // The session is kept in the public field s and reused by later calls and by
                // GetOrCreate. Only Dispose releases it.
                s = new VmwareSession(vSphereAddress, ssoAddress, username, password, ports, ssoCertificatePath, ssoCertificatePrivateKeyPassword, ssoUseDefaultCertificate);
            }

            // The view's type list comes from the text before the first colon of each trimmed
            // line, trimmed and de-duplicated. For "VirtualMachine: name\nHostSystem :
            // name\nVirtualMachine: runtime" this yields ["VirtualMachine", "HostSystem"]. Lines
            // without a colon, or starting with one, are skipped here but still parsed by
            // BuildFilterSpec.
            var types = specString.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
                .Select(x => x.Trim())
                .Where(x => x.IndexOf(':') > 0)
                .Select(x => x.Substring(0, x.IndexOf(':')).Trim())
                .Distinct()
                .ToArray();

            // The final true makes the view recursive, so objects of these types in any nested
            // folder under the root are included.
            var view = s.ViewManager.CreateContainerView(s.RootFolder, types, true);
            try
            {
                // A non-blank spec line without a colon throws in BuildFilterSpec after the view
                // already exists. The finally block still destroys the view, but the session stays
                // open.
                var result = s.PropertyCollector.RetrievePropertiesEx(new[] { BuildFilterSpec(specString, view) }, new RetrieveOptions());
                // The property collector can split large results into pages. Each page is applied
                // before the next is requested, so the cache grows page by page and keeps earlier
                // pages if a later request throws.
                while (result != null)
                {
                    FilterUpdated(result.objects);
                    // An empty token marks the last page. Stopping here means the continuation
                    // call is never made with a null token.
                    if (string.IsNullOrEmpty(result.token))
                    {
                        break;
                    }
                    result = s.PropertyCollector.ContinueRetrievePropertiesEx(result.token);
                }
            }
            finally
            {
                // The view is server-side state and is destroyed whether retrieval succeeds or
                // throws. The cached entities remain after it is gone.
                view.Destroy();
            }
        }

        /// <summary>
        /// Each non-blank line "Type: path1, path2" becomes one PropertySpec. Repeating a type on
        /// two lines gives two PropertySpecs for that type and does not merge them.
        /// </summary>
        private static PropertyFilterSpec BuildFilterSpec(string specString, ContainerView view)
        {
            // Line endings are normalised the same way as in Populate, so CRLF, CR and LF specs
            // split into the same lines.
            specString = specString.Replace("\r\n", "\n").Replace('\r', '\n');
            var propertySpecSet = new List<PropertySpec>();
            foreach (var specLine in specString.Split('\n').Select(x => x.Trim()))
            {
                string spec = specLine;
                if (!String.IsNullOrWhiteSpace(spec))
                {
                    int i = spec.IndexOf(':');
                    // Blank lines are allowed, but any other line must contain a colon. A colon at
                    // position 0 passes this check and gives an empty type.
                    if (i < 0)
                    {
                        throw new Exception("invalid filter spec definition");
                    }
                    // The type is not trimmed here. A space before the colon, as in "HostSystem :
                    // name", stays in this type string, while Populate trims it for the view's
                    // type list.
                    string type = spec.Substring(0, i);
                    spec = spec.Substring(i + 1);
                    // Paths are split on commas, trimmed, and empty entries dropped.
                    // "VirtualMachine: name, , runtime " gives the paths ["name", "runtime"], and
                    // "VirtualMachine:" gives an empty path list.
                    propertySpecSet.Add(
                        new PropertySpec
                        {
                            type = type,
                            pathSet = spec.Split(',').Select(x => x.Trim()).Where(x => !String.IsNullOrWhiteSpace(x)).ToArray()
                        });
                }
            }
            // There is a single object spec rooted at the container view. The traversal reaches
            // the inventory objects through the view rather than by walking folders.
            return new PropertyFilterSpec
            {
                objectSet = new[]
                {
                    new ObjectSpec
                    {
                        // skip = true keeps the view itself out of the results, so only the
                        // objects it contains are reported.
                        obj = view,
                        skip = true,
                        selectSet = new SelectionSpec[]
                        {
                        new TraversalSpec
                        {
                            // The traversal follows the view's "view" property, the list of
                            // contained objects. skip = false makes each of them, and the
                            // properties named for its type, appear in the results.
                            name = "traverseEntities",
                            path = "view",
                            skip = false,
                            type = "ContainerView"
                        }
                        }
                    }
                },
                propSet = propertySpecSet.ToArray()
            };
        }

        #region IDisposable Support

        /// <summary>
        /// This makes Dispose idempotent: a second call finds it set and does nothing.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Only the session is released, and only when called with true. The cached entities stay
        /// in the dictionary.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // The session is null if Populate was never called; the conditional access
                    // skips it then.
                    s?.Dispose();
                }
                disposed = true;
            }
        }

        /// <summary>
        /// This releases the session opened by Populate. Calling it more than once has no further
        /// effect.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion IDisposable Support
    }
}
