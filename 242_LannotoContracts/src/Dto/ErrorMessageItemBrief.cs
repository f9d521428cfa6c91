/*
 * Serializable single message within an error: its text, a suggested solution, a support link, and
 * flags for system origin, visibility and support.
 */
using System.Runtime.Serialization;
namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class ErrorMessageItemBrief
    {
        [DataMember]
        public bool SystemError { get; set; }

        [DataMember]
        public bool Show { get; set; }

        [DataMember]
        public bool Support { get; set; }

        [DataMember]
        public string SupportLink { get; set; }

        [DataMember]
        public string ErrorSolution { get; set; }

        [DataMember]
        public string ErrorText { get; set; }
    }
}
