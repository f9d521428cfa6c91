using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    /// <summary>
    /// A user or group of the tenant's directory named in a violation.
    /// </summary>
    [DataContract]
    public class DirectoryObject
    {
    }
}
