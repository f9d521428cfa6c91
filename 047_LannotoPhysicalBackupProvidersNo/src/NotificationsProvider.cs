/*
 * Single entry point for e-mail notifications that wires the creator, watcher and sender together.
 * Its constructor builds the three parts, hands the sender to the watcher and starts the watcher,
 * which also sends any notification files left over. Add passes a notification to the creator only
 * when the mailbox settings are valid; the creator writes a file, the watcher sees it and the
 * sender mails it.
 */
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Providers.Config;
using Lannoto.Common.Tracing;
using System;

namespace Lannoto.PhysicalBackup.Providers.Notifications
{
    /// <summary>
    /// Common E-mail notifications provider
    /// </summary>
    public sealed class NotificationsProvider : BaseComponent, IDisposable
    {        
        #region Privates
        
        private readonly NotifSender _notifSender;
        private readonly NotifWatcher _notifWatcher;
        private readonly NotifCreator _notifCreator;

        #endregion

        #region NotificationsProvider singleton

        private static NotificationsProvider _instance;
        private static readonly object _lock = new object();

        /// <summary>
        /// Same double-checked pattern as the event log provider: one shared instance, created
        /// under the lock on first use.
        /// </summary>
        public static NotificationsProvider GetInstance()
        {
            if (_instance == null)
            {
                lock (_lock) //being static object, should be not ovverrided by joined threads
                {
                    if (_instance == null)
                    {
                        _instance = new NotificationsProvider();
                    }
                }
            }
            return _instance;
        }
        #endregion

        #region Initialization

        public NotificationsProvider () : base("Notifications")
        {
            _notifSender = new NotifSender(Logger);
            _notifCreator = new NotifCreator(Logger);
            // The watcher gets the same sender, so every file it finds is mailed through it.
            _notifWatcher = new NotifWatcher(_notifSender, Logger);
            // Runs during construction, so watching and the send of pending files begin as soon as
            // the instance exists.
            _notifWatcher.Init();
        }

        public override void Init()
        {
            base.Init();
        }
        #endregion

        #region API
              
        public void Add(Notification notif)
        {
            // With invalid mailbox settings the notification is dropped, with no file written and
            // nothing logged.
            if (ConfigProvider.GetInstance().GetCurrentConfig().GetMailboxSettings().IsValid())
                _notifCreator.Add(notif);
        }

        public bool SendEmail(ProcessedNotification processedNotif, MailboxSettings mailboxSettings, bool isTestEmail)
        {
            // Sends directly through the sender, bypassing the file queue.
            return _notifSender.SendEmail(processedNotif, mailboxSettings, isTestEmail);
        }

        public void SendPendingNotifs()
        {            
            _notifWatcher.SendPendingNotifs();
        }
        
        public void Dispose()
        {            
            // Only the creator is disposed here.
            _notifCreator.Dispose();             
        }

        #endregion
    }
}
