/*
 * Defines the error thrown for backup location API failures: each instance carries a message key
 * and string arguments, which the base error resolves against the Resources type.
 */
using Lannoto.Common.Error;
using Lannoto.Store.Contracts.Resource.Properties;

namespace Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api
{
    public class ApiException : LannotoError
    {
        /// <summary>
        /// Passes a null inner exception, so both constructors reach the same base call.
        /// </summary>
        public ApiException(string key, params string[] arguments) : this(key, null, arguments)
        {
        }

        public ApiException(string key, System.Exception innerException, params string[] arguments)
            : base(key, typeof(Resources), innerException, arguments)
        {
        }

        /// <summary>
        /// Each key's value equals its constant name through nameof, so renaming a constant also
        /// changes the key.
        /// </summary>
        public static class Keys
        {
            public const string InvalidRetentionPeriodSetError = nameof(InvalidRetentionPeriodSetError);
            public const string ImmutabilityPolicyError = nameof(ImmutabilityPolicyError);
        }
    }
}
