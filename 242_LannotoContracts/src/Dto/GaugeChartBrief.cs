/*
 * Serializable gauge chart with start and end values, outer and inner radius strings, labels and
 * balloon text. Subs nests further gauges of the same type, so gauges can form a tree; the list
 * has no default value and nothing here limits its depth.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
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

        [DataMember]
        public List<GaugeChartBrief> Subs { get; set; }
    }
}
