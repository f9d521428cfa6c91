/*
 * Settings for reaching an offsite server: its address, user name and password, and separate
 * control and transmit ports.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Configuration
{
    public class OffsiteServerSettingsBrief
    {
        public string ServerAddress { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public int ControlPort { get; set; }

        public int TransmitPort { get; set; }
    }
}
