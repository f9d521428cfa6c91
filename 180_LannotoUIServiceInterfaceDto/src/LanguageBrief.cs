/*
 * Carries a language code for the UI service.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.ComponentModel.Design;
    using System.Runtime.Serialization;
    using System.ServiceModel;

    [DataContract]
    public class LanguageBrief
    {
        public LanguageBrief()
        {
            // Defaults to "en" for objects created in code.
            Code = "en";
        }

        [DataMember]
        public string Code { get; set; }
    }
}
