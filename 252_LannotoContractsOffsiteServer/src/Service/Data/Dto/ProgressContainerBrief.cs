/*
 * Pairs a SlimJobBrief with its BaseProgressObjectBrief, an integer status, a snapshot-taken flag
 * and a flag for hiding the entry from the UI.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class ProgressContainerBrief
    {
        [DataMember]
        public SlimJobBrief Job { get; set; }

        [DataMember]
        public BaseProgressObjectBrief Progress { get; set; }

        [DataMember]
        public int Status { get; set; }

        [DataMember]
        public bool SnapShotTaken { get; set; }

        [DataMember]
        public bool HideFromUi { get; set; }
    }
}
