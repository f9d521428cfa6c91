using System;
using System.Linq;
using System.ServiceModel;

namespace Lannoto.Store.Services.Contracts
{
    public partial class StoreServiceFaultException
    {
        /// <summary>
        /// The reason is the localized text of the detail's fault code key.
        /// </summary>
        public StoreServiceFaultException(StoreServiceFault detail)
            : base(detail, LoadFaultReason(detail.FaultCodeKey, detail.MessageParameters?.ToArray()))
        {
        }

        /// <summary>
        /// WCF's FaultException&lt;T&gt; takes no inner exception, so the cause only reaches the
        /// fault through the detail message; callers trace it before they throw.
        /// </summary>
        public StoreServiceFaultException(Exception innerException, String faultCodeKey, String internalDetailMessage,
            params string[] messageParameters)
            : this(faultCodeKey, internalDetailMessage, messageParameters)
        {
        }
    }
}
