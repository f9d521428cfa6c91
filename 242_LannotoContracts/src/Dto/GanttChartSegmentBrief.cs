/*
 * Serializable bar of a Gantt chart: start and end timestamps as strings, integer start and
 * duration, a label and a color string; nothing here ties the ints to the timestamps.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class GanttChartSegmentBrief
    {
        [DataMember]
        public string StartTimestamp { get; set; }
        [DataMember]
        public string EndTimestamp { get; set; }
        [DataMember]
        public int Start { get; set; }
        [DataMember]
        public int Duration { get; set; }
        [DataMember]
        public string Label { get; set; }
        [DataMember]
        public string Color { get; set; }
    }
}
