/*
 * Exception for failed CMC requests. Only the CmcRequestFailure constructor sets that property,
 * and it passes no message, so Message keeps the default text.
 */
using System;

namespace Lannoto.Contracts.Data.MspClient
{
    public class CmcRequestException : Exception
    {
        public CmcRequestException()
        {
        }

        public CmcRequestException(string message) : base(message)
        {
        }

        public CmcRequestException(CmcRequestFailure cmcRequestFailure)
        {
            CmcRequestFailure = cmcRequestFailure;
        }

        public CmcRequestException(string message, Exception inner) : base(message, inner)
        {
        }

        public CmcRequestFailure CmcRequestFailure { get; }
    }
}
