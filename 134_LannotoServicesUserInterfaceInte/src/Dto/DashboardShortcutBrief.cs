/*
 * Describes one dashboard shortcut: its step number and step text, its display text, an integer
 * status and a caption.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class DashboardShortcutBrief
    {
        [DataMember]
        public int Step { get; set; }
        [DataMember]
        public string StepText { get; set; }
        [DataMember]
        public string Text { get; set; }
        [DataMember]
        public int Status { get; set; }
        [DataMember]
        public string Caption { get; set; }
    }
}
