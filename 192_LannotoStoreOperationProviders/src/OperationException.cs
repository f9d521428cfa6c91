/*
 * Error type for restore operations that looks up its message key in the operation resource
 * strings, optionally wraps an inner exception, and passes format parameters to the base error.
 */
using Lannoto.Common.Error;
using Lannoto.Store.Operation.Resource.Properties;
using System;

namespace Lannoto.Store.Operation.Providers {
    public class OperationException : LannotoError {
        public OperationException(string key, Exception innerException, params string[] parameters)
            : base(key, typeof(Resource.Properties.Resources), innerException, parameters) {
        }

        public OperationException(string key, params string[] parameters)
            : base(key, typeof(Resource.Properties.Resources), parameters) {
        }
    }
}
