/*
 * Serializable progress snapshot made of a percentage, counts of mailboxes, folders and messages,
 * and a flag for whether work is still running.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.FileLevelRestore
{
    [DataContract]
    public class ExchangeExtractionProgress
    {
        [DataMember]
        public uint Percentage;

        [DataMember]
        public uint Mailboxes;

        [DataMember]
        public uint Folders;

        [DataMember]
        public uint Messages;

        [DataMember]
        public bool Running;
    }
}
