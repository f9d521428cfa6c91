using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs
{
    /// <summary>
    /// Slim job record passed between components; only DataMember properties travel, so
    /// VirtualMachine, ClusterId and VirtualMachineSystemId exist only as views over Entity.
    /// </summary>
    [DataContract]
    public class SlimJob : IRenderableAsProperties
    {
        /// <summary>
        /// Unique identifier for this particular job instance (e.g. backup attempt)
        /// </summary>
        [DataMember]
        public string ID { get; set; }

        /// <summary>
        /// Unique identifier for the host the given VM instance belongs to
        /// </summary>
        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string HostName { get; set; }

        /// <summary>
        /// This is a description of the host, e.g. a marketing name for the hypervisor (Hyper-V, VMware, ...)
        /// </summary>
        [DataMember]
        public string HostLabel { get; set; }

        /// <summary>
        /// Represents the entity the job is performed against (currently, a VM or a whole host)
        /// </summary>
        [DataMember]
        public EntityIdentifier Entity { get; set; }

        /// <summary>
        /// For backward compatibility
        /// </summary>
        public VirtualMachineIdentifier VirtualMachine
        { 
            // The cast throws InvalidCastException when Entity holds an identifier of another
            // kind, such as a whole host; the setter accepts any VirtualMachineIdentifier and
            // stores it as the entity.
            get { return (VirtualMachineIdentifier)Entity; }
            set { Entity = value; }
        }

        /// <summary>
        /// Need this to support downgrades
        /// </summary>
        public string ClusterId
        {
            // Returns null when no entity is set, so reading this never creates one.
            get { return VirtualMachine?.ClusterId; }
            set
            {
                // Setting a value creates an empty VirtualMachineIdentifier first, so the setter
                // always leaves Entity non-null.
                if (VirtualMachine == null)
                    VirtualMachine = new VirtualMachineIdentifier();

                VirtualMachine.ClusterId = value;
            }
        }

        /// <summary>
        /// Need this to support downgrades
        /// </summary>
        public string VirtualMachineSystemId {
            // Like ClusterId, this reads through the VirtualMachine cast and is not a data member
            // itself.
            get { return VirtualMachine?.MachineId; }
            set
            {
                if (VirtualMachine == null)
                    VirtualMachine = new VirtualMachineIdentifier();

                VirtualMachine.MachineId = value;
            }
        }

        /// <summary>
        /// Unique identifier for the given VM instance, string type to support distributed database systems
        /// </summary>
        [DataMember]
        public string VirtualMachineDbId { get; set; }

        [DataMember]
        public string VmName { get; set; }

        [DataMember]
        public string RunningOnBackupAgentId { get; set; }

        [DataMember]
        public JobOperationType JobOperationType { get; set; }

        [DataMember]
        public JobSubOperationType JobSubOperationType { get; set; }

        [DataMember]
        public HostType HostType { get; set; }

        [DataMember]
        public BaseResult OperationResult { get; set; }

        [DataMember]
        public bool Cancelled { get; set; }

        [DataMember]
        public string CustomerDisplayName { get; set; }

        [DataMember]
        public TriggerType TriggerType { get; set; }

        [DataMember]
        public DateTime EnqueueTime { get; set; }

        [DataMember]
        public string ReplicationTargetHostId { get; set; }

        /// <summary>
        /// Enum members start at their Unknown or None value rather than the first declared value,
        /// so an unset job reads as unknown.
        /// </summary>
        public SlimJob()
        {
            JobOperationType = JobOperationType.Unknown;
            JobSubOperationType = JobSubOperationType.None;
            HostType = HostType.Unknown;
            OperationResult = BaseResult.Unknown;
        }

        /// <summary>
        /// Writes the data members to a property bag, overwriting existing keys;
        /// CustomerDisplayName is not rendered.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(ID)] = ID;
            props[nameof(HostId)] = HostId;
            props[nameof(HostName)] = HostName;
            props[nameof(HostLabel)] = HostLabel;
            // Entity goes in as the object itself, not a string form.
            props[nameof(Entity)] = Entity;
            props[nameof(VirtualMachineDbId)] = VirtualMachineDbId;
            props[nameof(VmName)] = VmName;
            props[nameof(RunningOnBackupAgentId)] = RunningOnBackupAgentId;
            props[nameof(JobOperationType)] = JobOperationType;
            props[nameof(JobSubOperationType)] = JobSubOperationType;
            props[nameof(HostType)] = HostType;
            props[nameof(OperationResult)] = OperationResult;
            props[nameof(Cancelled)] = Cancelled;
            props[nameof(TriggerType)] = TriggerType;
            props[nameof(EnqueueTime)] = EnqueueTime;
            props[nameof(ReplicationTargetHostId)] = ReplicationTargetHostId;
        }
    }
}
