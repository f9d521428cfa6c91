/*
 * Shadow copy error type that forwards a resource key, resource type, optional inner exception and
 * message arguments straight to LannotoError.
 */
using Lannoto.Common.Error;
using System;

namespace Lannoto.WindowsAgent.Contracts.Exceptions
{
    [Serializable]
    public class ShadowCopyException : LannotoError
    {
        public ShadowCopyException(string key, Type resourceType, params string[] arguments) : base(key, resourceType, arguments)
        {
        }

        public ShadowCopyException(string key, Type resourceType, Exception innerException, params string[] arguments) : base(key, resourceType, innerException, arguments)
        {
        }
    }
}
