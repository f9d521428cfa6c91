using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Avatar
{
    /// <summary>
    /// Avatar picture of an account or entity.
    /// </summary>
    [DataContract]
    public class AvatarBrief
    {
    }
}
