/*
 * Event arguments that carry a single upload success flag and can be serialized as a data
 * contract.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.ErrorReport
{
    [DataContract]
    public class UploadCompletedEventArgs : EventArgs
    {
        [DataMember]
        public bool Outcome { get; set; }

        public UploadCompletedEventArgs(bool outcome)
        {
            this.Outcome = outcome;
        }
    }
}
