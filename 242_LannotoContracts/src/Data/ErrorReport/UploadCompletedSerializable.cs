/*
 * Data contract holding the same single outcome flag as UploadCompletedEventArgs, without deriving
 * from EventArgs.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.ErrorReport
{
    [DataContract]
    public class UploadCompletedSerializable
    {
        [DataMember]
        public bool Outcome { get; set; }

        public UploadCompletedSerializable(bool outcome)
        {
            Outcome = outcome;
        }
    }
}
