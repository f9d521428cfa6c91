/*
 * Plain Exception subclass with one constructor taking only a message and another that also wraps
 * an inner exception.
 */
using System;
using Lannoto.Common.Error;

namespace Lannoto.Store.Foundation.Providers.Common.Integrity
{
    public class SignatureVerificationException : Exception
    {
        public SignatureVerificationException(string message) : base(message)
        {

        }

        public SignatureVerificationException(string message, Exception innerException) : base(message, innerException)
        {

        }

    }
}
