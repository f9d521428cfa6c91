/*
 * Timeout error type built from a resource key, resource type and message arguments.
 */
using Lannoto.Common.Error;
using System;

namespace Lannoto.WindowsAgent.Contracts.Exceptions
{
    public class WindowsAgentTimeoutException : LannotoError
    {
        public WindowsAgentTimeoutException(string key, Type resourceType, params string[] arguments) : base(key, resourceType, arguments)
        {
        }
    }
}
