/*
 * Flat row shape for exporting account activity to CSV, with partner, user, action, app, category
 * and creation time columns.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Account
{
    [DataContract]
    public class AccountActivityToCsvBrief
    {
        [DataMember]
        public string PartnerName { get; set; }
        [DataMember]
        public string IPAddress { get; set; }
        [DataMember]
        public string FirstName { get; set; }
        [DataMember]
        public string LastName { get; set; }
        [DataMember]
        public string Username { get; set; }
        [DataMember]
        public string Action { get; set; }
        [DataMember]
        public CloudApp App { get; set; }
        /// <summary>
        /// App and Category are carried both as enums and as separate ints. Nothing here keeps each
        /// pair in step, so the code that fills a row must set both.
        /// </summary>
        [DataMember]
        public int AppEnum { get; set; }
        [DataMember]
        public AuditActionType Category { get; set; }
        [DataMember]
        public int CategoryEnum { get; set; }
        [DataMember]
        public DateTime Createdon { get; set; }
    }
}
