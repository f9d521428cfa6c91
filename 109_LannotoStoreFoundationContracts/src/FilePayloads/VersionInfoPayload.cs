/*
 * Holds a format version and a revision, which defaults to 0, compared and hashed as a pair.
 */
using System.Runtime.Serialization;

namespace Lannoto.Store.Foundation.Contracts.FilePayloads
{
    /// <summary>
    /// First record of a tracking file: the format version and the revision of its records.
    /// </summary>
    [DataContract]
    public class VersionInfoPayload : BasePayload
    {
        [DataMember]
        public int Version;

        [DataMember]
        public int Revision;

        public VersionInfoPayload(int version, int revision = 0)
        {
            Version = version;
            Revision = revision;
        }

        public override bool Equals(object obj)
        {
            var other = obj as VersionInfoPayload;
            // No runtime-type check is made here, so a subclass instance with matching numbers
            // counts as equal.
            return other != null && Version == other.Version && Revision == other.Revision;
        }

        public override int GetHashCode()
        {
            // For example, Version 2 and Revision 1 give 794 ^ 1 = 795.
            return (Version * 397) ^ Revision;
        }

        public override string ToString()
        {
            return "Version: " + Version + ", Revision: " + Revision;
        }
    }
}
