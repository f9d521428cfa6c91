/*
 * One batch of an item-level restore result. It holds progress counters, completion and
 * end-of-result flags, an error notification and the result strings.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ItemLevelRestoreResultBrief
    {
        [DataMember]
        public long MaxProgress { get; set; }

        [DataMember]
        public long CurrentProgress { get; set; }

        [DataMember]
        public bool Completed;

        [DataMember]
        public bool EndOfResult;

        [DataMember]
        public ErrorNotificationBrief ErrorNotification { get; set; }

        /// <summary>
        /// The empty-array initializer runs only for instances built in code; a deserialized object
        /// holds what arrived on the wire.
        /// </summary>
        [DataMember]
        public string[] Result = new string[] { };
    }
}
