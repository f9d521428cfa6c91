/*
 * Payload holding a version number and a revision number with subcategory 0, where two payloads
 * match when both numbers agree.
 */
namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased
{
    public class VersionInfoPayload : Lannoto.Store.Contracts.IPayload
    {
        public const string Memento = "Lannoto|TF";
        public int Revision;
        /// <summary>
        /// Without the int constructor, Version stays at int.MinValue rather than 0; Revision
        /// starts at 0 in either case.
        /// </summary>
        public int Version = int.MinValue;

        public VersionInfoPayload()
        {
        }

        public VersionInfoPayload(int version)
        {
            Version = version;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this)) return true;
            var payload = obj as VersionInfoPayload;
            return payload != null
                && Version == payload.Version
                && Revision == payload.Revision;
        }

        public override int GetHashCode()
        {
            // XOR can give equal hashes for different pairs: Version 3 with Revision 2 and Version
            // 2 with Revision 3 both hash to 1. Equals still tells them apart.
            return Version ^ Revision;
        }

        public string Summary => Version + ", " + Revision;

        public override string ToString()
        {
            return string.Format("Version: {0}, Revision: {1}", Version, Revision);
        }

        public byte SubCategory => 0;
    }
}
