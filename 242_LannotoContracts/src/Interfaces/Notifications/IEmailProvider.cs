/*
 * Declares sending one email with given SMTP settings and optional attachments, returning a bool
 * and a message, and exposes EmailSentEvent.
 */
using Lannoto.Contracts.Data.Notifications;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Notifications
{
    public interface IEmailProvider
    {
        event EventHandlers.EmailSentEventHandler EmailSentEvent;

        /// <summary>
        /// The async flag defaults to true.
        /// </summary>
        bool SendEmail(NotificationProviderSettings SmtpSettings, string Subject, string Body, bool IsHtml, int Token, List<string> FilesToAttach, out string Message, bool async = true);
    }
}
