using Lannoto.Common.Error;
using System.Runtime.Serialization;

namespace Lannoto.Store.Services.Contracts
{
    [DataContract]
    public class LockResult
    {
        [DataMember]
        public ErrorInfo ErrorInfo;

        bool _success;
        [DataMember]
        public bool Success
        {
            // Reports success only when the stored flag is set and no ErrorInfo is attached, so an
            // error always overrides the flag.
            get { return _success && ErrorInfo ==null; }
            set { _success = value; }
        }

        /// <summary>
        /// Data stored with the lock (by the S3 consistent service), handed back on acquiring it.
        /// </summary>
        [DataMember]
        public byte[] LockData;

        public LockResult()
        {
        }

        /// <summary>
        /// An acquired lock, with the data last stored with it (null when none).
        /// </summary>
        public LockResult(byte[] lockData)
        {
            Success = true;
            LockData = lockData;
        }

        public static implicit operator bool(LockResult result)
        {
            return result.Success;
        }
    }
}
