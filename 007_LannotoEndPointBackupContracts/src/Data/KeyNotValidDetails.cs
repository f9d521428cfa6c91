using System.Runtime.Serialization;

namespace Lannoto.EndPointBackup.Contracts.Data
{
    /// <summary>
    /// WCF fault detail raised when a customer encryption key is not valid.
    /// </summary>
    [DataContract]
    public class KeyNotValidDetails
    {
    }
}
