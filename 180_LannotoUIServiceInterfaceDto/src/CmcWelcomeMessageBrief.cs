/*
 * Pairs a welcome message text with an IsBeta flag.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

    public class CmcWelcomeMessageBrief
    {
        [DataMember]
        public bool IsBeta { get; set; }

        [DataMember]
        public string Message { get; set; }
    }

}
