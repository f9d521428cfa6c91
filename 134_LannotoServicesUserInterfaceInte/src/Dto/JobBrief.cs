/*
 * Carries one job's state across a data-contract serialization boundary as a flat set of settable
 * properties: where the job runs (cluster, host and virtual machine ids), how to draw it (text,
 * icon and font classes), how far it has got, what may be done to it, and how it ended. Nothing
 * here computes or checks a value; a producer fills the properties and a consumer reads them.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    /// <summary>
    /// Only members marked DataMember are serialized, and with no Order given, the data-contract
    /// serializer writes them in alphabetical name order, not declaration order.
    /// </summary>
    [DataContract]
    public class JobBrief
    {
        [DataMember]
        public String Id { get; set; }
        [DataMember]
        public String ClusterId { get; set; }
        [DataMember]
        public String HostId { get; set; }
        [DataMember]
        public String HostName { get; set; }
        [DataMember]
        public String HostLabel { get; set; }
        [DataMember]
        public String VirtualMachineSystemId { get; set; }
        [DataMember]
        public String VirtualMachineDbId { get; set; }
        [DataMember]
        public String Action { get; set; }
        [DataMember]
        public String TextClass { get; set; }
        [DataMember]
        public String IconClass { get; set; }
        [DataMember]
        public String Operation { get; set; }
        /// <summary>
        /// No range is enforced here; whatever integer the producer sets is sent as is.
        /// </summary>
        [DataMember]
        public Int32 ProgressValueNow { get; set; }
        [DataMember]
        public String SubOperation { get; set; }
        [DataMember]
        public String Icon { get; set; }
        [DataMember]
        public String IconFont { get; set; }
        [DataMember]
        public Boolean IsPaused { get; set; }
        [DataMember]
        public Boolean IsHidden { get; set; }
        [DataMember]
        public Boolean AllowPause { get; set; }
        [DataMember]
        public Boolean AllowAbort { get; set; }
        [DataMember]
        public String Status { get; set; }
        [DataMember]
        public Int32 Result { get; set; }
        [DataMember]
        public Boolean ResultHasWarnings { get; set; }
        [DataMember]
        public String Description { get; set; }
        [DataMember]
        public Boolean ShowMarquee { get; set; }
        /// <summary>
        /// FileCurrent and FileTotal are independent counters, so nothing keeps FileCurrent at or
        /// below FileTotal; CurrentStep and TotalSteps behave the same way.
        /// </summary>
        [DataMember]
        public Int32 FileCurrent { get; set; }
        [DataMember]
        public Int32 FileTotal { get; set; }
        [DataMember]
        public Boolean ShowProgress { get; set; }
        [DataMember]
        public Boolean GroupProgress { get; set; }
        [DataMember]
        public Int32 CurrentStep { get; set; }
        [DataMember]
        public Int32 TotalSteps { get; set; }
        [DataMember]
        public String ActualOperation { get; set; }
        [DataMember]
        public String ActualSubOperation { get; set; }
        /// <summary>
        /// Type, SubType and Result are bare integers whose code meanings are not defined in this
        /// class.
        /// </summary>
        [DataMember]
        public Int32 Type { get; set; }
        [DataMember]
        public Int32 SubType { get; set; }
        [DataMember]
        public Boolean ShowingCurrentInBytes { get; set; }
        /// <summary>
        /// Int64, unlike the other counters, so a count above Int32's 2,147,483,647 still fits;
        /// ShowingCurrentInBytes says whether the value holds bytes.
        /// </summary>
        [DataMember]
        public Int64 Current { get; set; }
        [DataMember]
        public Boolean IsCdpBackup { get; set; }
        [DataMember]
        public Boolean Visible { get; set; }        
        [DataMember]
        public Boolean ReplicationInProgress { get; set; }
    }
}
