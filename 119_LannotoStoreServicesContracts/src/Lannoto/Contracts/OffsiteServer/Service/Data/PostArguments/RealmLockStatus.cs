/*
 * Lists a realm's lock states as a serializable data contract; every member is marked EnumMember,
 * so each one takes part in serialization.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Lock status of a realm
    /// </summary>
    [DataContract]
    public enum RealmLockStatus
    {
        [EnumMember]
        Error = -1,

        [EnumMember]
        Unlocked = 0,

        [EnumMember]
        Initializing = 1,

        [EnumMember]
        Complete = 2,
    }
}
