/*
 * Describes one job for display. It holds its identity and the host and virtual machine it belongs
 * to, action and status text, CSS-style class strings and an icon. It also carries pause, abort
 * and hide flags, and progress shown three ways: a current value, a file count and a step count.
 * It has no constructor, so strings start null and numbers start zero.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class JobBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string VirtualMachineDbId { get; set; }

        /// <summary>
        /// Action is a string here, unlike the int Action in InstructionBrief, so the two cannot be
        /// copied across without conversion.
        /// </summary>
        [DataMember]
        public string Action { get; set; }

        [DataMember]
        public string TextClass { get; set; }

        [DataMember]
        public string IconClass { get; set; }

        [DataMember]
        public string Operation { get; set; }

        /// <summary>
        /// A single progress value. The file counts and step counts below are separate pairs, and
        /// this class keeps no rule linking them.
        /// </summary>
        [DataMember]
        public int ProgressValueNow { get; set; }

        [DataMember]
        public string SubOperation { get; set; }

        [DataMember]
        public string Icon { get; set; }

        [DataMember]
        public bool IsPaused { get; set; }

        [DataMember]
        public bool IsHidden { get; set; }

        [DataMember]
        public bool AllowPause { get; set; }

        [DataMember]
        public bool AllowAbort { get; set; }

        [DataMember]
        public string Status { get; set; }

        /// <summary>
        /// Result is an int code. ResultHasWarnings is a separate flag, so warnings are not encoded
        /// in this number.
        /// </summary>
        [DataMember]
        public int Result { get; set; }

        [DataMember]
        public bool ResultHasWarnings { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public bool ShowMarquee { get; set; }

        /// <summary>
        /// FileCurrent and FileTotal are read together as a pair. Both default to zero, so code
        /// computing a ratio from them must handle a total of zero.
        /// </summary>
        [DataMember]
        public int FileCurrent { get; set; }

        [DataMember]
        public int FileTotal { get; set; }

        [DataMember]
        public bool ShowProgress { get; set; }

        [DataMember]
        public bool GroupProgress { get; set; }

        /// <summary>
        /// CurrentStep and TotalSteps are a second counting pair, which also starts at zero.
        /// </summary>
        [DataMember]
        public int CurrentStep { get; set; }

        [DataMember]
        public int TotalSteps { get; set; }

        /// <summary>
        /// These are kept alongside Operation and SubOperation as separate strings; neither pair is
        /// derived from the other here.
        /// </summary>
        [DataMember]
        public string ActualOperation { get; set; }

        [DataMember]
        public string ActualSubOperation { get; set; }

        [DataMember]
        public int Type { get; set; }

        [DataMember]
        public int SubType { get; set; }
    }
}
