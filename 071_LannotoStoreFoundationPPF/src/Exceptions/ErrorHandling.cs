using System;
using System.Runtime.CompilerServices;
using Lannoto.Common.Tracing;
using Lannoto.Store.Foundation.Providers.Common.Blocks;
using Lannoto.Store.Foundation.Providers.Common.Helpers;

namespace Lannoto.Store.Foundation.PPF.Exceptions
{
    /// <summary>
    /// Turns known corruption into a false result; any other exception still propagates.
    /// </summary>
    internal static class ErrorHandling
    {
        /// <summary>
        /// Applies the specified action, handling known exceptions.
        /// </summary>
        /// <param name="action">The action to be applied.</param>
        /// <param name="failOnLogicErrors">if set to <c>true</c> lets logic errors (like PPFBlockException) propagate; if <c>false</c> treats them as detected corruptions.</param>
        /// <param name="detail">The detail data for debug logging.</param>
        /// <param name="caller">The caller of action for debug logging.</param>
        /// <returns>A value indicating whether the action completed without errors.</returns>
        public static bool Apply(Action action, bool failOnLogicErrors, object detail, object caller, [CallerMemberName] string memberName = null)
        {
            try
            {
                // A null action counts as success.
                action?.Invoke();
                return true;
            }
            catch(Exception ex) when (ex.IndicatesBlockCorruption())
            {
                Tracer.Warn("Detected corruption", detail, ex, caller, memberName);
                return false;
            }
            catch(Exception ex) when (!failOnLogicErrors && ex.IndicatesCategory(BlockFormatErrorReason.LogicCategory))
            {
                Tracer.Warn("Detected logic error", detail, ex, caller, memberName);
                return false;
            }
        }
    }
}
