/*
 * Turns queued notifications into HTML email bodies and stores each one as a JSON file in the
 * email notification directory, where the watcher picks it up for sending. Add only enqueues the
 * notification on a background worker, whose DoWork handler renders the HTML with the template for
 * the notification type and then writes the file. The class owns the worker and releases it in
 * Dispose.
 */
using System;
using System.ComponentModel;
using System.IO;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Providers.Notifications.Templates;
using Newtonsoft.Json;

namespace Lannoto.PhysicalBackup.Providers.Notifications
{
    public sealed class NotifCreator : IDisposable
    {
        #region Privates

        private readonly ITraceSource log;
        /// <summary>
        /// Runs DoWork off the caller's thread for each queued notification; it is owned by this
        /// instance and disposed with it.
        /// </summary>
        private readonly QueuedBackgroundWorker notifWorker;

        #endregion

        #region Initialization        

        public NotifCreator (ITraceSource logger)
        {
            this.log = logger;
            this.notifWorker = new QueuedBackgroundWorker();

            // The handler is attached in the constructor so it is in place before the first Add
            // queues work.
            notifWorker.DoWork += DoWork;
        }

        #endregion

        #region API        

        public void Add(Notification notif)
        {
            // Returns without waiting; rendering and saving happen later in DoWork, which receives
            // this object as args.Argument.
            notifWorker.QueueWork(notif);
        }

        #endregion

        #region Privates

        /// <summary>
        /// Creates the HTML content of an email notification from its template
        /// and saves it as a processed notification file
        /// Logs in case of a failure to save the file
        /// </summary>
        /// <param name="sender">BackgroundWorker object</param>
        /// <param name="args">Arguments to DoWork (Notification object)</param>
        private void DoWork(object sender, DoWorkEventArgs args)
        {
            // Extract notification object
            // create and save the processed notification
            var notif = (Notification)args.Argument;
            log.Info($"New E-mail notification. Type: {notif.Type}", this);
            var notifFile = this.CreateFromTemplate(notif);
            this.SaveProcessedNotif(notifFile, notif);
        }

        public string CreateFromTemplate(Notification notif)
        {
            var htmlText = notif.Text;

            // Success and failure types share one template, which gets the result entry to render;
            // any type not listed keeps the caller's Text as the body.
            switch (notif.Type)
            {
                case NotifType.BackupSuccess:
                case NotifType.BackupFailed:
                    htmlText = new BackupNotif(notif.ResultEntry).TransformText();
                    break;

                case NotifType.RestoreSuccess:
                case NotifType.RestoreFailed:
                    htmlText = new RestoreNotif(notif.ResultEntry).TransformText();
                    break;

                case NotifType.TestEmail:
                    htmlText = new TestNotif().TransformText();
                    break;

                case NotifType.AosCopySuccess:
                case NotifType.AosCopyFailed:
                    htmlText = new AosCopyNotif(notif.ResultEntry).TransformText();
                    break;

                case NotifType.AosRestoreSuccess:
                case NotifType.AosRestoreFailed:
                    htmlText = new AosRestoreNotif(notif.ResultEntry).TransformText();
                    break;
            }
            // A null body, e.g. from an unlisted type whose Text is null, becomes an empty string,
            // so the saved JSON carries a string.
            return htmlText ?? ""; 
        }

        private void SaveProcessedNotif(string htmlData, Notification notif)
        {
            try
            {
                // Names are emailNotif followed by a unique id, so pending files are never overwritten.
                var path = this.GetProcessedNotifFileName();

                // Guid format "N" gives 32 hex digits, so the file becomes the notification
                // directory, a backslash, emailNotif, those 32 digits and .altj; the watcher's
                // filter matches that extension.
                var filePath = Paths.GetEmailNotifDir() + "\\" + path + ".altj";

                // The full path is stored inside the JSON so the sender can delete this file after
                // a successful send.
                var processedNotif = JsonConvert.SerializeObject(new ProcessedNotification {
                    FilePath = filePath,
                    HtmlData = htmlData,
                    OperationResult = notif.OperationResult,
                    OperationType = notif.OperationType,
                    ServerName = notif.ServerName}
                );

                System.IO.File.WriteAllText(filePath, processedNotif);
            }
            catch (IOException e)
            { 
                // Only IOException is logged here; any other exception leaves this method.
                log.Error("Failed to save processed E-mail notification.", e, this);
            }
        }

        private string GetProcessedNotifFileName()
        {
            return "emailNotif" + Guid.NewGuid().ToString("N");
        }
        #endregion

        public void Dispose()
        {
            notifWorker.Dispose();;
        }
    }
}
