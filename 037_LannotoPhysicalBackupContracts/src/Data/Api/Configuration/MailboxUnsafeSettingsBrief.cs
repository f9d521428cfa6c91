/*
 * Mail settings extended with the SMTP password as a string.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Configuration
{
    public class MailboxUnsafeSettingsBrief : MailboxSettingsBrief
    {
        public string SmtpPassword { get; set; }
    }
}
