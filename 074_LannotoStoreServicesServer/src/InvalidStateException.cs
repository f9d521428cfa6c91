/*
 * Exception raised when the lock's internal counters or flags are found in a state its calls do
 * not allow.
 */
using System ;
using Lannoto.Store.Services.Server ;

namespace Lannoto.Store.Services.Server
{
    public class InvalidStateException : InvalidOperationException
    {
        public InvalidStateException ( string message ) : base ( message )
        {
        }

        public InvalidStateException ( string message , Exception inner ) : base ( message , inner )
        {
        }
    }
}
