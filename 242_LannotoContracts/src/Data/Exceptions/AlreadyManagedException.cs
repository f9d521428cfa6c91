/*
 * Exception that keeps, in a public field, the IP of the server it concerns, next to its message.
 */
using System;

namespace Lannoto.Contracts.Data.Exceptions
{
    public class AlreadyManagedException : Exception
    {
        public string ServerIp;

        public AlreadyManagedException(string serverIp, string message) : base(message)
        {
            ServerIp = serverIp;
        }
    }
}
