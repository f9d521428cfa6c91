/*
 * Describes support contact data: live chat settings with availability, emails, phone numbers,
 * knowledge-base links and a time zone; opening hours per weekday; and two response envelopes,
 * each with an int status, a message, and a data payload of support info or a statistics list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Support
{
    [DataContract]
    public class LiveChat
    {
        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public LiveChatStatus Status { get; set; }

        [DataMember]
        public List<string> Availability { get; set; }

        [DataMember]
        public List<string> Emails { get; set; }

        [DataMember]
        public List<string> PhoneNumbers { get; set; }

        [DataMember]
        public List<string> KbLinks { get; set; }

        [DataMember]
        public string TimeZone { get; set; }

        /// <summary>
        /// Status starts as Unavailable and PhoneNumbers as an empty list, but Availability, Emails
        /// and KbLinks stay null. Only PhoneNumbers can be appended to without first creating the
        /// list.
        /// </summary>
        public LiveChat()
        {
            Status = LiveChatStatus.Unavailable;
            PhoneNumbers = new List<string>();
        }
    }

    [DataContract]
    public class SupportInfoDay
    {
        [DataMember]
        public string OpeningTime { get; set; }

        [DataMember]
        public string ClosingTime { get; set; }
    }

    [DataContract]
    public class SupportInfoDays
    {
        /// <summary>
        /// Each weekday maps to a list, so one day can hold several windows, such as 09:00 to 12:00
        /// and 13:00 to 17:00. A day absent from the dictionary has no entry, and the dictionary
        /// itself is null until assigned.
        /// </summary>
        [DataMember]
        public Dictionary<DayOfWeek, List<SupportInfoDay>> SupportInfo { get; set; }

        [DataMember]
        public string TimeZone { get; set; }

        [DataMember]
        public bool FullSupport { get; set; }
    }

    [DataContract]
    public class SupportInfoResponse
    {
        [DataMember]
        public int Status { get; set; }

        [DataMember]
        public string Message { get; set; }

        /// <summary>
        /// Data holds the contact lists, the weekday hours and KBQs; it is null until assigned.
        /// </summary>
        [DataMember]
        public SupportInfoResponseData Data { get; set; }
    }

    [DataContract]
    public class SupportInfoResponseData
    {
        [DataMember]
        public List<string> TelNumbers { get; set; }

        [DataMember]
        public List<string> EmailAddresses { get; set; }

        [DataMember]
        public SupportInfoDays SupportDaysInfo { get; set; }

        [DataMember]
        public List<string> KBQs { get; set; }
    }

    [DataContract]
    public class SupportStatistic
    {
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string FeatureValue { get; set; }

        [DataMember]
        public string FeatureText { get; set; }

        [DataMember]
        public string FeatureImgUrl { get; set; }

        [DataMember]
        public string FeatureImgAlt { get; set; }
    }

    [DataContract]
    public class SupportStatisticsResponse
    {
        [DataMember]
        public int Status { get; set; }

        [DataMember]
        public string Message { get; set; }

        /// <summary>
        /// Data holds one SupportStatistic per entry, each with its id, value, text and image
        /// fields; there is no constructor, so the list is null until assigned.
        /// </summary>
        [DataMember]
        public List<SupportStatistic> Data { get; set; }
    }
}
