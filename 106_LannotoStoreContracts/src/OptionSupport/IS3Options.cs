using System;
using System.Runtime.Serialization;
using Lannoto.Common.Castle;
using Amazon.Runtime;

namespace Lannoto.Store.Contracts.OptionSupport
{
    /// <summary>
    /// S3 client settings; DataMember marks them for serialization.
    /// </summary>
    public interface IS3Options : IOptions
    {
        /// <summary>
        /// The maximum period between a request being sent and a response being received from an S3 service.
        /// </summary>
        [DataMember]
        TimeSpan Timeout { get; }
        /// <summary>
        /// Timeout period used when operations are performed to read or write data over an open connection.
        /// Default to 300 seconds.
        /// </summary>
        [DataMember]
        TimeSpan ReadWriteTimeout { get; }
        /// <summary>
        /// Retry netowrk connection mechanism on S3 operations.
        /// </summary>
        [DataMember]
        RequestRetryMode RetryMode { get; }
        /// <summary>
        /// Maximum number of network retry attempt.
        /// </summary>
        [DataMember]
        int MaxErrorRetry { get; }
    }
}
