/*
 * Carries a single language code string across a data-contract boundary.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class LanguageBrief
    {
        [DataMember]
        public string Code { get; set; }
    }
}
