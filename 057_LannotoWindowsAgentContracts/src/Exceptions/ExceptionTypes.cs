/*
 * Defines four serializable exception types that the agent can throw to tag a failure by area: WMI
 * access, attaching, data transfer, and a transfer unit. Each type offers the standard set of
 * constructors, including one that takes only the inner exception, and a protected deserialization
 * constructor. TransferUnitException also carries a Restore flag.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.WindowsAgent.Contracts.Exceptions
{

    [Serializable]
    public class WmiException : Exception
    {
        public WmiException()
        {

        }

        /// <summary>
        /// Wraps ex under an empty message, so the useful detail sits in InnerException rather than
        /// in Message.
        /// </summary>
        public WmiException(Exception ex) : base("", ex)
        {

        }

        public WmiException(string message) : base(message)
        {

        }

        public WmiException(string message, Exception innerException) : base(message, innerException)
        {

        }

        /// <summary>
        /// Runtime serialization calls this constructor to rebuild the exception from its
        /// SerializationInfo.
        /// </summary>
        protected WmiException(SerializationInfo info, StreamingContext context) : base(info, context)
        {

        }
    }

    [Serializable]
    public class AttachException : Exception
    {
        public AttachException()
        {

        }

        public AttachException(Exception ex) : base("", ex)
        {

        }

        public AttachException(string message) : base(message)
        {

        }

        public AttachException(string message, Exception innerException) : base(message, innerException)
        {

        }

        protected AttachException(SerializationInfo info, StreamingContext context) : base(info, context)
        {

        }
    }

    [Serializable]
    public class DataTransferException : Exception
    {
        public DataTransferException()
        {

        }

        public DataTransferException(Exception ex) : base("", ex)
        {

        }

        public DataTransferException(string message) : base(message)
        {

        }

        public DataTransferException(string message, Exception innerException) : base(message, innerException)
        {

        }

        protected DataTransferException(SerializationInfo info, StreamingContext context) : base(info, context)
        {

        }
    }

    [Serializable]
    public class TransferUnitException : Exception
    {
        /// <summary>
        /// Restore is public and mutable, and only the bool constructor assigns it, so every other
        /// constructor leaves it false.
        /// </summary>
        public bool Restore;

        public TransferUnitException()
        {

        }

        /// <summary>
        /// A call with no arguments binds to the parameterless constructor instead, so this one
        /// only runs when a bool is passed explicitly.
        /// </summary>
        public TransferUnitException(bool restore = false)
        {
            Restore = restore;
        }

        public TransferUnitException(string message) : base(message)
        {

        }

        public TransferUnitException(Exception ex) : base("", ex)
        {

        }

        public TransferUnitException(string message, Exception innerException) : base(message, innerException)
        {

        }

        protected TransferUnitException(SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {

        }
    }
}
