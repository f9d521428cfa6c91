/*
 * Holds diagnostic options: a contact e-mail address and flags for gathering diagnostics, sending
 * automatic error reports, and whether the settings have been seen.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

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
