/*
 * Tells whether an exception signals that a conflicting operation is already running, by looking
 * for a store service fault that carries that fault code key.
 */
using System;
using System.Linq;
using System.ServiceModel;
using Lannoto.Common.Error;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Ground.Providers.Helpers
{
    public static class OperationExceptionHelpers
    {
        public static bool IndicatesConflictingOperationIsRunning(Exception exception)
        {
            return exception.All().Any(ex => HasFaultCodeKey(ex, "ConflictingOperation"));
        }

        private static bool HasFaultCodeKey(this Exception exception, string faultCodeKey)
        {
            var faultException = exception as FaultException<StoreServiceFault>;
            // Any other exception type makes the as-cast yield null, so that exception counts as
            // no match.
            return faultException != null && faultException.Detail.FaultCodeKey == faultCodeKey;
        }
    }
}
