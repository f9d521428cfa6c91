using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    /// <summary>
    /// A file or folder of a drive that violations are grouped under.
    /// </summary>
    [DataContract]
    public class DriveItem
    {
    }
}
