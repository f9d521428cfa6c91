/*
 * Single-series chart point with a SeriesId, a string X value, a double Y value and readable
 * labels for both axes. Subs nests further points of the same type, is not created by default and
 * may be null.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class SerialChartBrief
    {
        [DataMember]
        public string SeriesId { get; set; }

        [DataMember]
        public string XAxisValue { get; set; }

        [DataMember]
        public double YAxisValue { get; set; }

        [DataMember]
        public string ReadableXAxis { get; set; }

        [DataMember]
        public string ReadableYAxis { get; set; }

        [DataMember]
        public List<SerialChartBrief> Subs { get; set; }
    }
}
