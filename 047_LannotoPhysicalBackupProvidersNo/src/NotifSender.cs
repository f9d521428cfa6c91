/*
 * Sends a stored notification as an HTML email over SMTP with MailKit and removes its file once
 * delivery succeeds. Add reads the current mailbox settings and calls SendEmail, which builds the
 * subject, sender, recipients and body, then connects, optionally authenticates, and sends.
 * SendEmail turns errors in the SMTP steps into a false result, and Add catches anything else, so
 * the file of a failed notification stays on disk.
 */
using System;
using System.Net.Security;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Providers.Config;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Lannoto.PhysicalBackup.Providers.Notifications
{
    public class NotifSender
    {
        #region Privates

        private readonly ITraceSource Log;

        #endregion

        #region Initialization        

        public NotifSender(ITraceSource logger)
        {            
            this.Log = logger;
        }

        #endregion

        #region API        

        public void Add(ProcessedNotification processedNotif)
        {
            try
            {
                // Settings are read on every call, so a configuration change applies to the next
                // notification.
                IConfigFile config = ConfigProvider.GetInstance().GetCurrentConfig();
                                
                // delete it after it was sent successfully
                if (this.SendEmail(processedNotif, config.GetMailboxSettings()))
                {
                    // The file is kept when SendEmail returns false, e.g. for invalid settings or
                    // an SMTP error, so a later scan of pending files can pick it up again.
                    System.IO.File.Delete(processedNotif.FilePath);
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to send processed E-mail notification.", e, this);
            }
        }

        public bool SendEmail(ProcessedNotification processedNotif, MailboxSettings mailboxSettings, bool istestEmail = false)
        {
            // No configuration set - no mailbox to use
            if (!mailboxSettings.IsValid())
            {
                return false;
            }

            Log.Info("Sending E-mail notification to " + Utilities.MaskEveryTwoCharcters(mailboxSettings.RecipientAddr), this);

            var message = new MimeMessage();            
            // Test emails get the fixed subject; otherwise, for server SRV1, it is the fixed text,
            // " - SRV1 - ", then the result text and the operation type text from Constants,
            // joined by a space.
            if(istestEmail)
                message.Subject = "Physical Server Backup Notification";
            else message.Subject = "Physical Server Backup Notification - " + processedNotif.ServerName + " - " + Constants.OperationResultToEmailSubejct(processedNotif.OperationResult) + " " + Constants.OperationTypeToEmailSubject(processedNotif.OperationType);

            // from address (our server, no one will reply to us!)            
            message.From.Add(MailboxAddress.Parse(mailboxSettings.SenderAddr));           

            // the addresses given in the config file (can contain commas)
            // to - top address
            foreach (string recipient in mailboxSettings.RecipientAddr.Split(new[] { ',', ';' }))
            {
                message.To.Add(MailboxAddress.Parse(recipient));
            }

            // the HTML body of the email            
            var bodyBuilder = new BodyBuilder { HtmlBody = processedNotif.HtmlData };
            message.Body = bodyBuilder.ToMessageBody();            

            // TLS usage 
            var useTLS = SecureSocketOptions.None;
            if (mailboxSettings.UseSSL)
            {
                // StartTls requires the server to offer STARTTLS, otherwise the connection fails;
                // without UseSSL no TLS is attempted.
                useTLS = SecureSocketOptions.StartTls;
            }

            using (var client = new SmtpClient())
            {
                // The server certificate is accepted only when validation reports no SSL policy
                // errors.
                client.ServerCertificateValidationCallback = (s, c, h, e) => e == SslPolicyErrors.None;

                try
                {                    
                    client.Connect(mailboxSettings.SmtpServer, mailboxSettings.SmtpPort, useTLS);
                    if (mailboxSettings.RequireAuth)
                    {
                        client.Authenticate(mailboxSettings.SmtpUser, (string)mailboxSettings.SmtpPassword);
                    }
                    client.Send(message);
                    // Disconnect(true) ends the session with a QUIT command before the using block
                    // disposes the client.
                    client.Disconnect(true);

                    Log.Info("E-mail notification sent.", this);

                    return true;
                }
                catch (Exception e)
                {
                    Log.Error("Failed to send E-mail notification.", e, this);
                    // A failure in connect, authenticate or send is logged and turned into false,
                    // so the caller keeps the file.
                    return false;
                }
            }
        }
        #endregion

        #region Privates

        #endregion
    }
}
