/*
 * Event arguments that hand a ReportDetails instance to handlers; the data contract lets that
 * details object be serialized.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.ErrorReport
{
    [DataContract]
    public class ReportCompletedEventArgs : EventArgs
    {
        [DataMember]
        public ReportDetails ReportDetails { get; set; }

        /// <summary>
        /// Stores the argument as given, and a null value is accepted.
        /// </summary>
        public ReportCompletedEventArgs(ReportDetails reportDetails)
        {
            ReportDetails = reportDetails;
        }
    }
}
