/*
 * Holds one line of an error message: the error text and a suggested solution, plus flags for a
 * system error, for showing the line and for support, along with a support link.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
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
