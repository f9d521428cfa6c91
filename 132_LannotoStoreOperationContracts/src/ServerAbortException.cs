/*
 * Exception recorded by OperationState when the server aborts. It derives from
 * OperationCanceledException, so handlers for that type also catch it.
 */
#region

using System;

// ReSharper disable EmptyConstructor

#endregion

namespace Lannoto.Store.Operation.Contracts
{
    public class ServerAbortException : OperationCanceledException
    {
        public ServerAbortException()
        {
        }
    }
}
