/*
 * Progress and output of an item-level restore: current and maximum progress counts, result
 * strings, completion flags and an error notification.
 */
using Lannoto.Contracts.Data.Jobs;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class ItemLevelRestoreResultBrief
    {
        [DataMember]
        public long MaxProgress { get; set; }
        [DataMember]
        public long CurrentProgress { get; set; }
        /// <summary>
        /// Public fields, not properties. The array starts empty, so new instances need no null
        /// check on it.
        /// </summary>
        [DataMember]
        public string[] Result = new string[0];
        [DataMember]
        public bool Completed;
        [DataMember]
        public bool EndOfResult;
        [DataMember]
        public ErrorNotificationBrief ErrorNotification { get; set; }
    }

}
