/*
 * Holds the retry delay and deadline used by proxy retries, serializable as a data contract and
 * writable into a log. New instances start at 5 seconds and 30 minutes. Only the two properties
 * are data members, so the default fields are never serialized.
 */
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Runtime.Serialization;
using System.Text;

namespace Lannoto.Providers.OffsiteServer.Client.ProxyHelpers
{
    [DataContract]
    public class ProxyClientConfig : ILoggable
    {
        [IgnoreDataMember] private readonly TimeSpan DefaultRetryDelay = TimeSpan.FromSeconds(5);
        [IgnoreDataMember] private readonly TimeSpan DefaultDeadline = TimeSpan.FromMinutes(30);

        public ProxyClientConfig()
        {
            this.RetryDelay = this.DefaultRetryDelay;
            this.Deadline = this.DefaultDeadline;
        }

        [DataMember]
        public TimeSpan RetryDelay { get; set; }

        [DataMember]
        public TimeSpan Deadline { get; set; }

        public void LogTo(StringBuilder builder)
        {
            // Each setting goes on its own tab-indented line, in TimeSpan's default format.
            builder.AppendLine($"\t\t{nameof(this.RetryDelay)}:     {this.RetryDelay}");
            builder.AppendLine($"\t\t{nameof(this.Deadline)}:       {this.Deadline}");
        }
    }
}
