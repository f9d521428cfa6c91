/*
 * Sends one email at a time through SmtpClient, either blocking or asynchronously, and reports
 * asynchronous completion through EmailSentEvent. SendEmail and smtp_SendCompleted share the
 * sending flag, the current message and the last failure time. While an asynchronous send is
 * pending, further calls return false with a busy message. Each call builds a fresh client and
 * message from the supplied settings. The completion handler then disposes the attachments, raises
 * the event with the caller's token and records any error.
 */
using Lannoto.Contracts.Data.Notifications;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Notifications;
using static Lannoto.Contracts.Interfaces.Notifications.EventHandlers;
using Lannoto.Resources.Strings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Mail;

namespace Lannoto.Providers.Notifications
{
    public class EmailProvider : IEmailProvider
    {

        /// <summary>
        /// Set at the start of a send; cleared by the completion handler, before a blocking send,
        /// or when the send throws.
        /// </summary>
        private bool sending;
        private SmtpClient smtp;
        /// <summary>
        /// Kept as a field so smtp_SendCompleted can dispose the attachments of the message sent
        /// asynchronously.
        /// </summary>
        private MailMessage mail;
        /// <summary>
        /// Stamped with local time when a send throws or an asynchronous send completes with an
        /// error; it is only written in this class.
        /// </summary>
        private DateTime? lastEmailFailure = null;
        private ILogProvider logger;
        public event EmailSentEventHandler EmailSentEvent;

        public EmailProvider(ILogProvider logger)
        {
            this.logger = logger;

            // hook up an event handler
            smtp = new SmtpClient();
            smtp.SendCompleted += smtp_SendCompleted;
        }

        /// <summary>
        /// Returns true once the message is handed to SendAsync or sent by Send; otherwise it
        /// returns false with Message explaining why. Token becomes the asynchronous user state and
        /// comes back as the ID in EmailSentEventArgs.
        /// </summary>
        public bool SendEmail(NotificationProviderSettings SmtpSettings, string Subject, string Body, bool IsHtml, int Token, List<string> FilesToAttach, out string Message, bool async = true)
        {
            Message = "";
            try
            {
                if (sending == true)
                {
                    Message = NotificationResources.str_Busy_sending_another_Email;
                    return false;
                }

                sending = true;
                if (SmtpSettings == null)
                {
                    sending = false;
                    Message = NotificationResources.str_Settings_are_null;
                    return false;
                }
                logger.Trace(this.GetType().ToString(), "Setting up smtp details");

                try
                {
                    // Each call replaces the client and attaches the handler again, so host, port
                    // and credentials from an earlier call are not reused.
                    smtp = new SmtpClient();
                    smtp.SendCompleted += smtp_SendCompleted;
                }
                catch { }
                smtp.Host = SmtpSettings.SmtpServer;

                // A port of 0 leaves the client's default port in place.
                if (SmtpSettings.SmtpPort != 0)
                {
                    smtp.Port = SmtpSettings.SmtpPort;
                }
                smtp.EnableSsl = SmtpSettings.SmtpEnableSSL;
                smtp.UseDefaultCredentials = false;
                // A null or empty password is passed as an empty string.
                smtp.Credentials = new NetworkCredential(SmtpSettings.SmtpUserName
                    , (string.IsNullOrEmpty(SmtpSettings.SmtpPasswordEncrypted) == true ? "" : SmtpSettings.SmtpPasswordEncrypted));
                logger.Trace(this.GetType().ToString(), "Setting up the mail message");
                mail = new MailMessage();
                mail.From = new MailAddress(SmtpSettings.SmtpFrom, SmtpSettings.SmtpFrom);
                // MailAddressCollection.Add accepts a comma-separated list, so SmtpRecipients may
                // name several addresses.
                mail.To.Add(SmtpSettings.SmtpRecipients);
                mail.Subject = Subject;
                mail.Body = Body;
                mail.IsBodyHtml = IsHtml;
                // A null FilesToAttach throws here and ends in the catch, returning false.
                foreach (string FileName in FilesToAttach)
                {
                    mail.Attachments.Add(new Attachment(FileName));
                }
                sending = true;

                if (async)
                {
                    // Returns at once; the flag stays true until smtp_SendCompleted runs and
                    // disposes the attachments.
                    smtp.SendAsync(mail, Token);
                    logger.Trace(this.GetType().ToString(), "Email sent - waiting for confirmation. ID: " + Token);
                }
                else
                {
                    // In blocking mode the flag is cleared first and the message is disposed right
                    // after Send returns.
                    sending = false;
                    smtp.Send(mail);
                    mail.Dispose();
                }

                return true;
            }
            catch (Exception ex)
            {
                lastEmailFailure = DateTime.Now;
                sending = false;
                Message = ex.Message;
                logger.Trace(this.GetType().ToString(), "Cannot send Email.  ERROR:" + ex.Message);
                // Disposing the attachments closes the files opened for them.
                if (mail != null)
                {
                    foreach (Attachment a in mail.Attachments)
                    {
                        a.Dispose();
                    }
                }
            }
            return false;
        }

        private void smtp_SendCompleted(object sender, AsyncCompletedEventArgs e)
        {

            sending = false;
            if (mail != null)
            {
                foreach (Attachment a in mail.Attachments)
                {
                    a.Dispose();
                }
            }
            if (EmailSentEvent != null)
            {
                // UserState carries the Token passed to SendAsync; any non-int state is reported
                // as ID 0.
                if (e.UserState is int)
                {
                    EmailSentEvent(new object(), new EmailSentEventArgs(e.Error, (int)e.UserState));
                }
                else
                {
                    EmailSentEvent(new object(), new EmailSentEventArgs(e.Error, 0));
                }
            }
            logger.Trace(this.GetType().ToString(), "Email sent - confirmed. ID: " + e.UserState);

            if (e.Error != null)
            {
                logger.Trace(this.GetType().ToString(), e.Error.Message);
                lastEmailFailure = DateTime.Now;
            }
            sending = false;
        }

    }
}
