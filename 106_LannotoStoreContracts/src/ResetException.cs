/*
 * Store session exception carrying the reset detail, using its Reason as the message argument
 * under a fixed key.
 */
using System;

namespace Lannoto.Store.Contracts
{
    public class ResetException : StoreSessionException
    {
        public readonly ResetCorruptionDetail Detail;

        public ResetException(ResetCorruptionDetail detail, Exception innerException = null)
            : base("StartFromScratchRequired", innerException, detail.Reason.ToString())
        {
            Detail = detail;
        }
    }
}
