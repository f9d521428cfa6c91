/*
 * Message text shared by the Azure provider exceptions, grouped by blob deletion, block updates,
 * realm mapping and checksums. Messages ending in ": " get a blob name, file name or realm id
 * appended by the code that throws them, as the realm exception classes do with the guid.
 */
namespace Lannoto.Store.Foundation.Providers.Azure.Exceptions
{
    public static class AzureExceptionMessages
    {
        public const string NonExistantBlobDelete = "Cannot delete a non-existant blob.";
        public const string LinkedBlobDelete = "Cannot delete blob that has links.";
        public const string ProtectedBlobDelete = "The following blob has snapshots: ";

        public const string MissingPayloadBlockId = "Payload block id cannot be null on update.";
        public const string MissngLinksBlockId = "Links Block Id cannot be null on update.";
        public const string InvalidLinksChecksum = "Links checksum mismatch.";

        public const string RealmHashAlreadyMapped = "The realm hash is already mapped to a different realm id.";
        public const string MultipleRealmsForId = "Multiple realm maps found for guid: ";
        public const string RealmNotFound = "Realm with the following guid was not found: ";

        public const string InvalidBitIndex = "The bit index is invalid. Should be >= 0.";
        public const string ChecksumMissing = "SetFileChecksum called with no checksum set. Filename: ";
    }
}
