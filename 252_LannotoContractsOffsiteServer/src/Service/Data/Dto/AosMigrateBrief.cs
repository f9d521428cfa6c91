/*
 * Holds three independent flags about a migration's state; nothing here stops complete and error
 * from both being true.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class AosMigrateBrief
    {
        [DataMember(Name = "messageSeen")]
        public bool MessageSeen { get; set; }

        [DataMember(Name = "migrationComplete")]
        public bool MigrationComplete { get; set; }

        [DataMember(Name = "migrationError")]
        public bool MigrationError { get; set; }
    }
}
