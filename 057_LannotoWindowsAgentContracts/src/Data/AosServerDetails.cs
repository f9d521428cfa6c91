/*
 * Plain settings bag with a server address, separate data and control ports, and credentials.
 */
namespace Lannoto.WindowsAgent.Contracts.Data
{
    public class AosServerDetails
    {
        public int DataPort { get; set; }
        public int ControlPort { get; set; }
        public string ServerAddress { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
