/*
 * Describes outgoing mail settings: SMTP server and port, SSL and authentication switches, login
 * user, and sender and recipient addresses, with no password.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Configuration
{
    public class MailboxSettingsBrief
    {
        public int SmtpPort { get; set; }
        public string SmtpServer { get; set; }
        public bool UseSSL { get; set; }
        public bool RequireAuthentication { get; set; }
        public string SmtpUser { get; set; }
        public string SenderAddr { get; set; }
        public string RecipientAddr { get; set; }
    }
}
