using Lannoto.Common.Error;
using System;
using Lannoto.Store.Contracts.Resource.Properties;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Exceptions of this type are designed to be transient.
    /// Receivers (such as a restore GUI or whatever) may map this exception
    /// to a screen instructing the user to "try again later".
    /// </summary>
    public class StoreSessionException : LannotoError
    {
        /// <summary>
        /// The key is resolved against this assembly's Resources, and parameters fill the message
        /// placeholders.
        /// </summary>
        public StoreSessionException(string key, Exception innerException, params string[] parameters)
            : base(key, typeof (Resources), innerException, parameters)
        {
        }

        public StoreSessionException(string key, params string[] parameters)
            : base(key, typeof (Resources), parameters)
        {
        }
    }
}
