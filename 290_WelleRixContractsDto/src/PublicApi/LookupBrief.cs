using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi
{
    /// <summary>
    /// Base of the lookup entries (roles, capabilities, currencies, languages, entity and contact types).
    /// </summary>
    [DataContract]
    public class LookupBrief
    {
    }
}
