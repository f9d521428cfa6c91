/*
 * Chart point that pairs one serial series with two line series. Each series has a string X value,
 * a double Y value and readable labels for both axes, all grouped under a single SeriesId.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class SerialAndLineChartBrief
    {
        [DataMember]
        public string SeriesId { get; set; }

        [DataMember]
        public string LineXAxisValue { get; set; }

        [DataMember]
        public double LineYAxisValue { get; set; }

        [DataMember]
        public string LineReadableXAxis { get; set; }

        [DataMember]
        public string LineReadableYAxis { get; set; }

        [DataMember]
        public string LineXAxisValue2 { get; set; }

        [DataMember]
        public double LineYAxisValue2 { get; set; }

        [DataMember]
        public string LineReadableXAxis2 { get; set; }

        [DataMember]
        public string LineReadableYAxis2 { get; set; }

        [DataMember]
        public string SerialXAxisValue { get; set; }

        [DataMember]
        public double SerialYAxisValue { get; set; }

        [DataMember]
        public string SerialReadableXAxis { get; set; }

        [DataMember]
        public string SerialReadableYAxis { get; set; }

        /// <summary>
        /// These are nested points of the same type, so a point can hold a tree of sub-points. The
        /// list is not created by default and may be null.
        /// </summary>
        [DataMember]
        public List<SerialAndLineChartBrief> Subs { get; set; }
    }
}
