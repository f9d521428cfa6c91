/*
 * Serializable exception type whose default message is an error code constant.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Providers.Replication.Data
{
    [Serializable]
    internal class VmAttachedException : Exception
    {
        public const string DefaultMessage = "ALTERR_REPLICATIONTARGETPROVIDER_001";

        public VmAttachedException(string message = DefaultMessage) : base(message)
        {
        }

        /// <summary>
        /// A null message falls back to the error code.
        /// </summary>
        public VmAttachedException(string message, Exception innerException) : base(message ?? DefaultMessage, innerException)
        {
        }

        /// <summary>
        /// Passes a null message, so the base Exception supplies its own default text instead of
        /// the error code.
        /// </summary>
        public VmAttachedException(Exception innerException) : base(null, innerException)
        {
        }

        protected VmAttachedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
