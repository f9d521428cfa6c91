/*
 * Available is zero and None, NONE and NO_AOS alias it; the other aliases map onto values two to
 * four.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
    public enum UnavailableReason
    {
        Available = 0,
        DeletedByRetention,
        MissingRealmId,
        EncryptionKeyChanged,
        BackupLocationChanged,
        None = Available,
        NONE = Available,
        RealmMismatch = MissingRealmId,
        NewPoliciyEncryptionKeyAssigned = EncryptionKeyChanged,
        NewDestinationLocation = BackupLocationChanged,
        NO_AOS = Available
    }
}
