namespace Lannoto.Contracts.Data.CBT
{
    using System.Runtime.Serialization;

    /// <summary>
    ///     This class is used to call back to the sales system when a job is run, and dialog is give to the user with an option
    ///     to respond.
    /// </summary>
    [DataContract]
    public class CbtJobDetailsCallHomeInfo
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        public CbtJobDetailsCallHomeInfo() { }

        /// <summary>
        ///     Id of the Xen pool
        /// </summary>
        [DataMember]
        public string HostId { get; set; }

        /// <summary>
        ///     Hostname of the Xen pool
        /// </summary>
        [DataMember]
        public string HostName { get; set; }

        /// <summary>
        ///     Vm System Id e.g 8501dd89-6161-5be5-aa85-76ce6862809c
        /// </summary>
        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        /// <summary>
        ///     Vm Name e.g. w7-x86-big-syscfg-1
        /// </summary>
        [DataMember]
        public string VirtualMachineName { get; set; }

        /// <summary>
        ///     Drive Path e.g /dev/sda
        /// </summary>
        [DataMember]
        public string DrivePath { get; set; }

        /// <summary>
        ///     Whether or not, valid elements found between the current host and the host we cloned from
        /// </summary>
        [DataMember]
        public bool Match { get; set; }

        /// <summary>
        ///     No. of mis-matched outstanding cbt elements
        /// </summary>
        [DataMember]
        public int MismatchedOffsetsCount { get; set; }

        /// <summary>
        ///     Hardware infomration from the host e.g 'MODEL: Samsung SSD 840 SERIAL: S1DJNEAD801356X'
        /// </summary>
        [DataMember]
        public string DriveHardwareInfo { get; set; }

        /// <summary>
        ///     The reason why the whole chain was invalidated
        /// </summary>
        [DataMember]
        public string Reason { get; set; }

        /// <summary>
        ///     The customer's email locate to his trial/license
        /// </summary>
        [DataMember]
        public string CustomerEmail { get; set; }

        /// <summary>
        ///     CBT driver version installed on the host in question
        /// </summary>
        [DataMember]
        public string DriverVersionInfo { get; set; }

        /// <summary>
        ///     Date and time where cbt resynced e.g. 2015-02-19 15:17:35.415
        /// </summary>
        [DataMember]
        public string DateTime { get; set; }

        /// <summary>
        ///     The change id that failed to match
        /// </summary>
        [DataMember]
        public string FromChangeSetId { get; set; }

        /// <summary>
        ///     The count of the offsets that were a one bit off when checking for invalid elements (always less than or equals to
        ///     the number of mismatched offsets).
        /// </summary>
        [DataMember]
        public int MismatchedOffsetsOneBitCount { get; set; }
    }
}
