/*
 * Date range for an alert warning, with both bounds kept as strings rather than parsed dates.
 */
namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    [DataContract]
    public class AlertDateRangeWarning
    {
        [DataMember]
        public string From { get; set; }
        [DataMember]
        public string To { get; set; }
    }
}
