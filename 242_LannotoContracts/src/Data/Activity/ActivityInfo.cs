/*
 * Serializable data contract with an activity's time to live, its last modification time and its
 * progress container.
 */
using Lannoto.Contracts.Data.Controllers;
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Activity
{
    [DataContract]
    public class ActivityInfo
    {
        [DataMember]
        public long TimeToLive { get; set; }

        [DataMember]
        public DateTime LastModified { get; set; }

        [DataMember]
        public ProgressContainer ProgressContainer { get; set; }
    }
}
