/*
 * One support figure for display: an id, the value and its caption, and an image URL with alt
 * text.
 */
using System.Runtime.Serialization;

namespace Lannoto.PhysicalBackup.Contracts.Data.Support
{
    [DataContract]
    public class SupportStatistic
    {
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string FeatureValue { get; set; }

        [DataMember]
        public string FeatureText { get; set; }

        [DataMember]
        public string FeatureImgUrl { get; set; }

        [DataMember]
        public string FeatureImgAlt { get; set; }
    }
}
