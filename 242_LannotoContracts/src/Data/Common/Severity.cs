using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.Data.Common
{
    /// <summary>
    /// A DataContract enum goes over the wire by member name, so renaming a member breaks clients
    /// that still send the old name.
    /// </summary>
    [DataContract]
    public enum Severity
    {
        /// <summary>
        /// Severity is 'Warning'.
        /// </summary>
        [EnumMember]
        Warning,
        /// <summary>
        /// Severity is 'Error'.
        /// </summary>
        [EnumMember]
        Error
    }
}
