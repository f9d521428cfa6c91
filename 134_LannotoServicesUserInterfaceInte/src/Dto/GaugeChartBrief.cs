/*
 * Serializable gauge description: start and end values are doubles, while the radius sizes and all
 * label texts are strings. Through Subs, a gauge can contain further gauges of the same type,
 * forming a tree.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class GaugeChartBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public double EndValue { get; set; }

        [DataMember]
        public double StartValue { get; set; }

        [DataMember]
        public string Radius { get; set; }

        [DataMember]
        public string InnerRadius { get; set; }

        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public string FillLabel { get; set; }

        [DataMember]
        public string FillLabelShort { get; set; }

        [DataMember]
        public string BaloonText { get; set; }

        /// <summary>
        /// Recursive list of the same type, so nesting depth is limited only by how the tree is
        /// built, and each child is serialized with the same members as its parent.
        /// </summary>
        [DataMember]
        public List<GaugeChartBrief> Subs { get; set; }
    }
}
