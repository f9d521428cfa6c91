/*
 * Plain Exception subclass with the four usual constructors: parameterless, message, message with
 * inner exception, and the serialization one. Each forwards straight to the base Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Providers.Deduplication.Service
{
    public class MessageReceiveException : Exception
    {
        public MessageReceiveException()
        {
        }

        public MessageReceiveException(string message) : base(message)
        {
        }

        public MessageReceiveException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected MessageReceiveException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
