using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Office.Operation;

namespace WelleRix.Contracts.Dto.Office.Billing
{
    /// <summary>
    /// Serializable allows binary serialization, and DataContract governs WCF serialization. Month
    /// and Year are not range-checked, and either is zero when omitted.
    /// </summary>
    [Serializable]
    [DataContract]
    public class MailBoxUsageStatistic
    {
        /// <summary>
        /// Mailbox information
        /// </summary>
        [DataMember]
        public Mailbox Mailbox { get; set; }

        /// <summary>
        /// Month for which data is being gathered
        /// </summary>
        [DataMember]
        public int Month { get; set; }

        /// <summary>
        /// Year for which data is being gathered
        /// </summary>
        [DataMember]
        public int Year { get; set; }
    }
}
