/*
 * Event arguments that report whether a transfer succeeded and which path it concerned; the
 * constructor sets both values, and both are serialized as data members.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Interfaces.ErrorReport;

namespace Lannoto.Contracts.Data.ErrorReport
{
    [DataContract]
    public class TransferCompletedEventArgs : EventArgs
    {
        [DataMember]
        public bool Outcome { get; set; }

        [DataMember]
        public string Path { get; set; }

        public TransferCompletedEventArgs(bool outcome, string path)
        {
            Outcome = outcome;
            Path = path;
        }
    }
}
