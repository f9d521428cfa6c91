/*
 * Data contract for item-level restore results: completion and end-of-result flags, an array of
 * result strings, maximum and current progress counters, and an ErrorNotificationBrief.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Jobs;
#region

#endregion

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class ItemLevelRestoreResultBrief
    {
        /// <summary>
        /// These three members are public fields rather than properties, and DataMember serializes
        /// them in the same way.
        /// </summary>
        [DataMember]
        public Boolean Completed;
        [DataMember]
        public Boolean EndOfResult;
        [DataMember]
        public String[] Result;
        [DataMember]
        public Int64 MaxProgress { get; set; }

        [DataMember]
        public Int64 CurrentProgress { get; set; }

        [DataMember]
        public ErrorNotificationBrief ErrorNotification { get; set; }
    }
}
