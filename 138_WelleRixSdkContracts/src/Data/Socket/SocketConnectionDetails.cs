/*
 * Host name and port number describing a socket connection.
 */
namespace WelleRix.Sdk.Contracts.Data.Socket
{
    public class SocketConnectionDetails
    {
        public string Host { get; set; }
        public int Port { get; set; }
    }
}
