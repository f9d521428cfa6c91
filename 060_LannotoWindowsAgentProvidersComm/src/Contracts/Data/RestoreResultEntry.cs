/*
 * Base for restore results, adding the target path, the target host and the kind of restore to the
 * shared result fields.
 */
using System.Runtime.Serialization;

namespace Lannoto.WindowsAgent.Providers.Common.Contracts.Data
{
    [DataContract]
    public class RestoreResultEntry : ResultEntry
    {
        [DataMember]
        public string RestorePath;

        [DataMember]
        public string RestoreHost;

        [DataMember]
        public RestoreTypes RestoreType;
    }
}
