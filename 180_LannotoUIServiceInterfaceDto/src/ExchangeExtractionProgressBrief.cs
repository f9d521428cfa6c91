/*
 * Reports extraction progress as a percentage and unsigned counts of mailboxes, folders and
 * messages, which cannot go below zero, plus running and error flags.
 */
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto
{
    [DataContract]
    public class ExchangeExtractionProgressBrief
    {
        [DataMember]
        public uint Percentage { get; set; }

        [DataMember]
        public uint Mailboxes { get; set; }

        [DataMember]
        public uint Folders { get; set; }

        [DataMember]
        public uint Messages { get; set; }

        [DataMember]
        public bool Running { get; set; }

        [DataMember]
        public bool HasErrors { get; set; }
    }
}
