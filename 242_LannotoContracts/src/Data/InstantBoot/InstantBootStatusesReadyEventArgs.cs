/*
 * Event arguments that carry instant boot statuses keyed by string. The constructor stores the
 * dictionary it is given, so later changes made through the caller's reference show up here too.
 */
namespace Lannoto.Contracts.Data.InstantBoot
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    public class InstantBootStatusesReadyEventArgs : EventArgs
    {
        [DataMember]
        public Dictionary<string, InstantBootData> InstantBootData { get; set; }


        public InstantBootStatusesReadyEventArgs(Dictionary<string, InstantBootData> instantBootData)
        {
            this.InstantBootData = instantBootData;
        }
    }
}
