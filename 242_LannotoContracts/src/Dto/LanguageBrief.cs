#region

using System.Runtime.Serialization;

#endregion

namespace Lannoto.Contracts.Dto
{
    /// <summary>
    ///     Gets or sets the code attribute. It will represent the language code for the language brief
    /// </summary>
    [DataContract]
    public class LanguageBrief
    {
        /// <summary>
        /// DataContractSerializer does not run constructors, so a deserialized object without Code
        /// keeps null, not "en".
        /// </summary>
        public LanguageBrief()
        {
            Code = "en";
        }

        [DataMember]
        public string Code { get; set; }
    }
}
