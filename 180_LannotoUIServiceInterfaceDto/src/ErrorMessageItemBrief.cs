/*
 * Describes one item of an error message, with flags for system error, visibility and support, and
 * text for the error, its solution and a support link.
 */
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto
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
