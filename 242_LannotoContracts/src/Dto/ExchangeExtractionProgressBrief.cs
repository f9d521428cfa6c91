/*
 * Serializable progress snapshot of an extraction run: a percentage, unsigned counts of mailboxes,
 * folders and messages, and running and error flags. Percentage is a uint with no upper bound
 * enforced here.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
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
