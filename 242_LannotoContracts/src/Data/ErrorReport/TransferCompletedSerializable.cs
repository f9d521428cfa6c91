/*
 * Carries the same outcome flag and path as TransferCompletedEventArgs in a data contract that
 * does not derive from EventArgs.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.ErrorReport
{
    [DataContract]
    public class TransferCompletedSerializable
    {
        [DataMember]
        public bool Outcome { get; set; }

        [DataMember]
        public string Path { get; set; }

        public TransferCompletedSerializable(bool outcome, string path)
        {
            Outcome = outcome;
            Path = path;
        }
    }
}
