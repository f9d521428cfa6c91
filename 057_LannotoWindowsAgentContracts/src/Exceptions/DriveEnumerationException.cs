/*
 * Drive enumeration error type whose only constructor takes an inner exception along with the key,
 * resource type and arguments.
 */
using Lannoto.Common.Error;
using System;

namespace Lannoto.WindowsAgent.Contracts.Exceptions
{
    [Serializable]
    public class DriveEnumerationException : LannotoError
    {
        public DriveEnumerationException(string key, Type resourceType, Exception innerException, params string[] arguments): base(key, resourceType, innerException, arguments)
        {
        }
    }
}
