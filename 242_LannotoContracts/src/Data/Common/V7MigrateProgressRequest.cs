/*
 * Sends a migration progress query whose only payload is an abort flag.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Common
{
    [DataContract]
    public class V7MigrateProgressRequest
    {
        [DataMember]
        public bool AbortRequested;
    }
}
