/*
 * Exception whose message is set through its own overridden Message property.
 */
using System;

namespace Lannoto.Contracts.Data.Controllers
{
    public class AllowedOperationException : Exception
    {
        public AllowedOperationException()
        {
        }

        public AllowedOperationException(string message)
        {
            Message = message;
        }

        /// <summary>
        /// Get-only override. The parameterless constructor leaves it null, since no message
        /// reaches the base class.
        /// </summary>
        public override string Message { get; }
    }
}
