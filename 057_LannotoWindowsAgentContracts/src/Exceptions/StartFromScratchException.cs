/*
 * Error type built only from a resource key, resource type and arguments, with no inner-exception
 * constructor.
 */
using Lannoto.Common.Error;
using System;

namespace Lannoto.WindowsAgent.Contracts.Exceptions
{
    [Serializable]
    public class StartFromScratchException : LannotoError
    {
        public StartFromScratchException(string key, Type resourceType, params string[] arguments) : base(key, resourceType, arguments)
        {
        }
    }
}
