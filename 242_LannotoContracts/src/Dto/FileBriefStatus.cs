using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    /// <summary>
    /// Successful is 0, so a default value of this type means Successful.
    /// </summary>
    [DataContract]
    public enum FileBriefStatus
    {
        Successful,
        Skipped,
        Error
    }
}
