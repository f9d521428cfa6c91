/*
 * Holds one data point for a combined chart, tagged by SeriesId. It has one serial value and two
 * line values, and each value is a raw X string, a numeric Y and readable text for both axes.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class SerialAndLineChartBrief
    {
        [DataMember]
        public string SeriesId { get; set; }

        [DataMember]
        public string LineXAxisValue { get; set; }

        /// <summary>
        /// Y values are doubles but X values are strings, so any ordering or spacing along X comes
        /// from how the consumer reads the text.
        /// </summary>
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
        /// Subs has the same type as its owner, so points can nest to any depth. The DataContract
        /// serializer follows it recursively, so the nesting has to end and must not lead back to
        /// an ancestor.
        /// </summary>
        [DataMember]
        public List<SerialAndLineChartBrief> Subs { get; set; }
    }
}
