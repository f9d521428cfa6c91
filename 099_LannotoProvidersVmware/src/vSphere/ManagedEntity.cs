/*
 * Base wrapper for vSphere inventory objects: it holds the common inventory properties and the
 * destroy, reload and rename operations that subclasses such as HostSystem and Network inherit.
 * Properties load lazily through GetProperty and stay in backing fields, with null, or a nullable
 * without a value, meaning not yet read. Reference-valued properties are wrapped with
 * ManagedObject.Construct on the same session, so the constructor's type list decides which
 * references can be wrapped. Operations returning a vSphere Task have a plain form that calls Wait
 * on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vim25Api;

namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// This API object "flattens" the inheritance hierarchy of
    /// all the managed inventory objects in vSphere.
    /// </summary>
    public class ManagedEntity : ExtensibleManagedObject
    {

        #region Members

        /// <summary>
        /// Nullable fields use HasValue as the loaded flag; the other fields use null.
        /// </summary>
        private bool? _alarmActionsEnabled;
        private Event[] _configIssue;
        private ManagedEntityStatus? _configStatus;
        private CustomFieldValue[] _customValue;
        private AlarmState[] _declaredAlarmState;
        private string[] disabledMethod_internal;

        private int[] _effectiveRole;
        private string _name;
        private ManagedEntityStatus? _overallStatus;
        private ManagedEntity _parent;
        private Permission[] _permission;
        private Task[] _recentTask;
        private Tag[] _tag;
        private AlarmState[] _triggeredAlarmState;
        #endregion

        #region Properties
        public bool? alarmActionsEnabled
        {
            get
            {
                // A null result leaves the field without a value so the next read retries; false
                // is a real value and is cached.
                if (!_alarmActionsEnabled.HasValue)
                    _alarmActionsEnabled = this.GetProperty<bool?>("alarmActionsEnabled");
                return this._alarmActionsEnabled;
            }
            set => this._alarmActionsEnabled = value;
        }

        public Event[] configIssue
        {
            get
            {
                if (this._configIssue == null)
                    this._configIssue = this.GetProperty<Event[]>("configIssue");
                return this._configIssue;
            }
            set => this._configIssue = value;
        }

        public ManagedEntityStatus? configStatus
        {
            get
            {
                if (!_configStatus.HasValue)
                {
                    var obtainedValue = this.GetProperty<ManagedEntityStatus?>("configStatus");

                    // Unlike alarmActionsEnabled, a missing configStatus throws instead of
                    // returning null.
                    if (!obtainedValue.HasValue) throw new Exception("could not get config status");
                    _configStatus = obtainedValue.Value;
                }
                return _configStatus;
            }
            set => _configStatus = value;
        }

        public CustomFieldValue[] customValue
        {
            get
            {
                if (this._customValue == null)
                    this._customValue = this.GetProperty<CustomFieldValue[]>("customValue");
                return this._customValue;
            }
            set => this._customValue = value;
        }

        public AlarmState[] declaredAlarmState
        {
            get
            {
                if (this._declaredAlarmState == null)
                    this._declaredAlarmState = this.GetProperty<AlarmState[]>("declaredAlarmState");
                return this._declaredAlarmState;
            }
            set => this._declaredAlarmState = value;
        }

        /// <summary>
        /// Case-insensitive set of disabled method names, filled only by the disabledMethod setter;
        /// it stays null until a non-null array is assigned.
        /// </summary>
        public HashSet<string> DisabledMethods { get; private set; }

        /// <summary>
        /// Has no lazy fetch: the getter returns whatever was last assigned, possibly null.
        /// </summary>
        public string[] disabledMethod
        {
            get => this.disabledMethod_internal;
            set
            {
                this.disabledMethod_internal = value;
                // Assigning null clears the raw array but leaves DisabledMethods as it was.
                if (value == null) return;

                // OrdinalIgnoreCase makes "Destroy_Task" and "destroy_task" one entry, and
                // duplicates collapse, so the set may hold fewer items than the array.
                this.DisabledMethods = new HashSet<string>(value, StringComparer.OrdinalIgnoreCase);
            }
        }

        public int[] effectiveRole
        {
            get
            {
                if (this._effectiveRole == null)
                    this._effectiveRole = this.GetProperty<int[]>("effectiveRole");
                return this._effectiveRole;
            }
            set => this._effectiveRole = value;
        }

        public string name
        {
            get
            {
                if (this._name == null)
                {
                    var x = this.GetProperty<string>("name");
                    // An entity with no readable name throws a plain Exception here rather than
                    // returning null.
                    if (x == null) throw new Exception("could not get name");
                    this._name = x;
                }
                return this._name;
            }
            set => this._name = value;
        }

        public ManagedEntityStatus? overallStatus
        {
            get
            {
                if (!_overallStatus.HasValue)
                {
                    var x = this.GetProperty<ManagedEntityStatus?>("overallStatus");
                    if (!x.HasValue) throw new Exception("could not get overall status");
                    // The fetched status is returned without being stored in _overallStatus, so
                    // each get calls GetProperty again until the setter assigns a value.
                    return x.Value;
                }
                return _overallStatus;
            }
            set
            {
                _overallStatus = value;
            }
        }

        public ManagedEntity parent
        {
            get
            {
                if (this._parent == null)
                {
                    var x = this.GetProperty<ManagedObjectReference>("parent");
                    // A missing parent reference yields null and is not cached, so each read asks
                    // again; a present one is wrapped as a ManagedEntity, which throws for types
                    // outside the constructor's list.
                    if (x != null)
                        this._parent = ManagedObject.Construct<ManagedEntity>(x, session);
                }
                return this._parent;
            }
            set => this._parent = value;
        }

        public Permission[] permission
        {
            get
            {
                if (this._permission == null)
                    this._permission = this.GetProperty<Permission[]>("permission");
                return this._permission;
            }
            set => this._permission = value;
        }

        public Task[] recentTask
        {
            get
            {
                if (this._recentTask == null)
                {
                    var tasks = this.GetProperty<ManagedObjectReference[]>("recentTask");
                    // Each task reference is wrapped as a Task on this session; a null list leaves
                    // the field null and is fetched again next time.
                    if (tasks != null)
                        this._recentTask = tasks.Select(x => ManagedObject.Construct<Task>(x, session)).ToArray();
                }
                return this._recentTask;
            }
            set => this._recentTask = value;
        }

        public Tag[] tag
        {
            get
            {
                if (this._tag == null)
                    this._tag = this.GetProperty<Tag[]>("tag");
                return this._tag;
            }
            set => this._tag = value;
        }

        public AlarmState[] triggeredAlarmState
        {
            get
            {
                if (this._triggeredAlarmState == null)
                    this._triggeredAlarmState = this.GetProperty<AlarmState[]>("triggeredAlarmState");
                return this._triggeredAlarmState;
            }
            set => this._triggeredAlarmState = value;
        }
        #endregion

        /// <summary>
        /// Destroy this object.
        /// </summary>
        /// <returns>Task object</returns>
        public Task Destroy_Task()
        {
            return
                ManagedObject.Construct<Task>(
                    session.Invoke(s => s.Destroy_Task(mor)), session);
        }

        /// <summary>
        /// Blocks on Wait of the destroy task and returns nothing.
        /// </summary>
        public void Destroy()
        {
            this.Destroy_Task().Wait();
        }

        /// <summary>
        /// Updates the view of data for this object from the server.
        /// </summary>
        public void Reload()
        {
            // Only asks for a reload; the backing fields cached in this class are not cleared, so
            // properties already read keep their earlier values until reset through their setters.
            this.session.Invoke(s => s.Reload(this.mor));
        }

        public Task Rename_Task(string name)
        {
            return
                ManagedObject.Construct<Task>(
                    session.Invoke(s =>
                        s.Rename_Task(mor,
                        name.Replace("%", "%25")
                        )), session);
        }

        public void Rename(string name)
        {
            this.Rename_Task(name).Wait();
        }

        #region constructors
        public ManagedEntity(ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Matching is exact and case-sensitive on the reference type; 16 inventory types are
            // accepted and any other, such as "PropertyCollector", gets InvalidCastException.
            // Subclass constructors then narrow this list further.
            switch (mor.type)
            {
                case "ManagedEntity":
                case "OpaqueNetwork":
                case "ComputeResource":
                case "ClusterComputeResource":
                case "Datacenter":
                case "StoragePod":
                case "HostSystem":
                case "VirtualApp":
                case "Datastore":
                case "DistributedVirtualSwitch":
                case "VmwareDistributedVirtualSwitch":
                case "Folder":
                case "Network":
                case "DistributedVirtualPortgroup":
                case "ResourcePool":
                case "VirtualMachine":
                    break;
                default:
                    throw new InvalidCastException("ManagedEntity");
            }
        }
        #endregion
    }
}
