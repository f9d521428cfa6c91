/*
 * Holds SMTP settings for outgoing mail. The port setter rejects out-of-range values when they are
 * assigned, and IsValid checks that the fields needed to send mail are filled in.
 */
using System;

namespace Lannoto.PhysicalBackup.Contracts.Data
{
    /// <summary>
    /// Password is stored as an LannotoEncryptedString.
    /// </summary>
    public class MailboxSettings
    {
        private int _smptPort;

        public MailboxSettings()
        {
            SmtpPort = 0;
            SenderAddr = "";
            RecipientAddr = "";
            SmtpUser = "";
            SmtpServer = "";
            SmtpPassword = (LannotoEncryptedString)"";
            UseSSL = false;
            RequireAuth = false;
        }

        public int SmtpPort
        {
            get => _smptPort;
            // Accepts 0 to 65535 inclusive; a value such as 70000 or -1 throws ArgumentException
            // and leaves the stored port unchanged.
            set
            {
                if ((value > 65535) || ((value < 0)))
                {
                    throw new ArgumentException();
                }
                _smptPort = value;
            }
        }
        public string SmtpServer { get; set; }
        public bool UseSSL { get; set; }
        public bool RequireAuth { get; set; }
        public string SmtpUser { get; set; }
        public LannotoEncryptedString SmtpPassword { get; set; }
        public string SenderAddr { get; set; }
        public string RecipientAddr { get; set; }

        /// <summary>
        /// Returns false at the first gap it finds, checking in this order: server, then
        /// credentials, then recipient, then sender. A port of 0 passes.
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

            // Credentials are required only when RequireAuth is true; when it is false, an empty
            // user and password still pass.
            if (RequireAuth)
            {
                if (string.IsNullOrEmpty((string)SmtpPassword))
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
