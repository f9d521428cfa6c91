/*
 * Mutable daily scan record for one site: its name, scan start and end times and three sharing
 * counts. It can be built empty or filled all at once.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.DailySummaryReportDigest
{
    [DataContract]
    [System.Serializable]
    public class SiteDailyDigest
    {
        /// <summary>
        /// Leaves SiteName null, both times at default(DateTimeOffset) and the counts at zero, for
        /// serializers or callers that fill the properties later.
        /// </summary>
        public SiteDailyDigest()
        {
            
        }

        /// <summary>
        /// startTime and endTime map to DailyScanStartTime and DailyScanEndTime. Nothing checks
        /// that the end comes after the start.
        /// </summary>
        public SiteDailyDigest(string siteName, DateTimeOffset startTime, DateTimeOffset endTime, 
            int sharingWithEveryone, int sharingWithExternalUsers, int sharingWithAnonymousUsers)
        {
            SiteName = siteName;
            DailyScanStartTime = startTime;
            DailyScanEndTime = endTime;
            SharingWithEveryone = sharingWithEveryone;
            SharingWithExternalUsers = sharingWithExternalUsers;
            SharingWithAnonymousUsers = sharingWithAnonymousUsers;
        }

        [DataMember]
        public string SiteName { get; set; }
        
        [DataMember]
        public DateTimeOffset DailyScanStartTime { get; set; }
        
        [DataMember]
        public DateTimeOffset DailyScanEndTime { get; set; }
        
        [DataMember]
        public int SharingWithEveryone { get; set; }
        
        [DataMember]
        public int SharingWithExternalUsers { get; set; }
        
        [DataMember]
        public int SharingWithAnonymousUsers { get; set; }
    }
}
