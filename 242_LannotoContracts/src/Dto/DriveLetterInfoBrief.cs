/*
 * Serializable pair of an identifier and a description text, both plain strings with no checks on
 * either.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class DriveLetterInfoBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Description { get; set; }
    }
}
