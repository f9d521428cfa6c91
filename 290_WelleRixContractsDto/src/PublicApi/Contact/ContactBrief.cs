using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Contact
{
    /// <summary>
    /// Contact person of an entity or partner.
    /// </summary>
    [DataContract]
    public class ContactBrief
    {
    }
}
