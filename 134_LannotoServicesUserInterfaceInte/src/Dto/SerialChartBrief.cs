/*
 * The single-series form of the chart point: a series id, a string X value, a double Y value and
 * readable text for each axis.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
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

        /// <summary>
        /// Subs has the same type as its owner, so points nest into a tree in which every level has
        /// the same shape as its parent.
        /// </summary>
        [DataMember]
        public List<SerialChartBrief> Subs { get; set; }
    }
}
