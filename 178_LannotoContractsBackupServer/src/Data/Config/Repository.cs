/*
 * Describes one backup repository (identity, display name, quota, priority settings and the
 * BackupLocation holding its data) for data-contract, binary and friendly-file serialization. The
 * constructor stores the given Location, and Clone and ToString both read it, so a null Location
 * makes those two throw.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.DataBehaviors;
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Text;
using Lannoto.Contracts.Interfaces.Serialization;

namespace Lannoto.Contracts.BackupServer.Data.Config
{
    /// <summary>
    /// A repository is where the backups are stored
    /// </summary>
    [DebuggerDisplay("{Name}")]
    [DataContract]
    [Serializable]
    public class Repository : IIdentifiable, ICloneable, IFriendlyFileSerializable
    {
        [DataMember]
        public string ID { get; set; }

        /// <summary>
        /// A user friendly name, similar in concept to an alias
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public Int64 Quota { get; set; }

        /// <summary>
        /// Where the actual data is stored
        /// </summary>
        [DataMember]
        public BackupLocation Location { get; set; }

        [DataMember]
        public int Priority { get; set; }

        [DataMember]
        public string PriorityDay { get; set; }

        public Repository(BackupLocation location)
        {
            Location = location;
        }

        /// <summary>
        /// Returns a new GUID string on each call without storing it; ID stays as it was until a
        /// caller assigns it.
        /// </summary>
        public string GenerateID()
        {
            return Guid.NewGuid().ToString();
        }

        public Repository Clone()
        {
            // Location is copied through its own Clone and cast back to BackupLocation, then ID,
            // Name and Quota are set on the new object.
            return new Repository((BackupLocation)Location.Clone()) { ID = ID, Name = Name, Quota = Quota };
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        public override string ToString()
        {
            return Location.ToString();
        }

        /// <summary>
        /// Writes only ID and Name, one per line, each ending in a newline; a null value leaves the
        /// text after the colon empty.
        /// </summary>
        public string SerializeForFriendlyFile()
        {
            var sb = new StringBuilder();

            sb.AppendLine($"ID: {ID}");
            sb.AppendLine($"Name: {Name}");

            return sb.ToString();
        }
    }
}
