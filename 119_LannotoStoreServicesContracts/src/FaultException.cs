/*
 * Carries a service fault as an exception: FaultReason holds the message text, FaultException is
 * built from a reason, and FaultException<TDetail> adds a typed detail object that callers read
 * back through Detail.
 */
using System;

namespace Lannoto.Store.Services.Contracts
{
    public class FaultReason
    {
        public readonly string Text;

        public FaultReason(string text)
        {
            this.Text = text;
        }
    }

    public partial class FaultException : Exception
    {
        private FaultReason reason;
        public FaultException(FaultReason reason) : this(null, reason)
        {
        }
    }

    public class FaultException<TDetail> : FaultException
    {
        private readonly TDetail detail;
        public TDetail Detail
        {
            get { return detail; }
        }

        /// <summary>
        /// Chains with a null inner exception, so the three-argument constructor is the one that
        /// stores the detail and passes the reason on.
        /// </summary>
        public FaultException(TDetail detail, FaultReason reason) : this(null, detail, reason)
        {
        }

        public FaultException(Exception innerException, TDetail detail, FaultReason reason) : base(innerException, reason)
        {
            this.detail = detail;
        }
    }
}
