/*
 * Holds diagnostic preferences: a contact email address, flags for gathering diagnostics and
 * sending automatic error reports, and whether the settings were seen.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class DiagnosticGlobalsBrief
    {
        [DataMember]
        public string EmailAddress { get; set; }

        [DataMember]
        public bool GatherDiagnostics { get; set; }

        [DataMember]
        public bool Seen { get; set; }

        [DataMember]
        public bool SendAutoErrorReport { get; set; }
    }
}
