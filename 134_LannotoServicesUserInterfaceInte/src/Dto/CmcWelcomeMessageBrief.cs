/*
 * Holds a welcome message text and a flag marking whether the message is for a beta.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    public class CmcWelcomeMessageBrief
    {
        [DataMember]
        public bool IsBeta { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}
