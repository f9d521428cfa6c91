/*
 * Serializable freed space, given as a double byte count alongside a ready-made display text.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class FreedSpaceBrief
    {
        [DataMember]
        public double FreedSpaceBytes { get; set; }

        [DataMember]
        public string FreedSpaceText { get; set; }
    }
}
