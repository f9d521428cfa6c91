/*
 * SMTP settings for sending mail, with a range-checked port and an IsValid check that the fields
 * needed to send are filled in.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class MailboxSettings
    {
        /// <summary>
        /// Strings start empty rather than null, so IsValid fails on them until they are filled.
        /// </summary>
        public MailboxSettings()
        {
            SmtpPort = 0;
            SenderAddr = "";
            RecipientAddr = "";
            SmtpUser = "";
            SmtpServer = "";
            SmtpPassword = "";
            UseSSL = false;
            RequireAuth = false;
        }

        private int _smptPort;
        public int SmtpPort
        {
            get { return _smptPort; }
            // Accepts 0 to 65535 inclusive; values such as 65536 or -1 throw ArgumentException and
            // leave the old port unchanged.
            set
            {
                if (value > 65535 || value < 0)
                {
                    throw new System.ArgumentException();
                }
                _smptPort = value;
            }
        }

        public string SmtpServer { get; set; }

        public bool UseSSL { get; set; }

        public bool RequireAuth { get; set; }

        public string SmtpUser { get; set; }

        /// <summary>
        /// Assigning an empty string here relies on the conversion LannotoEncryptedString provides.
        /// </summary>
        public LannotoEncryptedString SmtpPassword { get; set; }

        public string SenderAddr { get; set; }

        public string RecipientAddr { get; set; }

        /// <summary>
        /// Fails on an empty server, recipient or sender. User and password are checked only when
        /// RequireAuth is true. Port 0 passes, so a freshly constructed object fails only because
        /// of its empty strings.
        /// </summary>
        public bool IsValid()
        {
            if (SmtpPort < 0)
            {
                return false;
            }

            if (string.IsNullOrEmpty(SmtpServer))
            {
                return false;
            }           

            if (RequireAuth == true)
            {
                if (string.IsNullOrEmpty(SmtpPassword))
                {
                    return false;
                }

                if (string.IsNullOrEmpty(SmtpUser))
                {
                    return false;
                }
            }

            if (string.IsNullOrEmpty(RecipientAddr))
            {
                return false;
            }

            if (string.IsNullOrEmpty(SenderAddr))
            {
                return false;
            }

            return true;
        }
    }
}
