/*
 * Feeds stored notification files to a NotifSender: a FileSystemWatcher reacts to writes of .altj
 * files in the email notification directory, and a startup scan handles files already there. Both
 * paths parse the JSON into a ProcessedNotification with the same lenient settings and hand it to
 * NotifSender.Add, which sends it and deletes the file on success. Nothing is watched until Init
 * runs.
 */
using System;
using System.IO;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Providers.Config;
using Lannoto.WindowsAgent.Providers.Common;
using Newtonsoft.Json;
using System.Net.Security;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.PhysicalBackup.Providers.Notifications
{
    public class NotifWatcher
    {
        private readonly ITraceSource log;
        private readonly NotifSender notifSender;

        //ctor
        public NotifWatcher(NotifSender notifSender, ITraceSource logger)
        {
            this.log = logger;
            this.notifSender = notifSender;
        }

        /// <summary>
        /// The watcher starts before the scan so a file written while the scan runs still raises an
        /// event; a file present at startup and not rewritten is seen only by the scan.
        /// </summary>
        public void Init()
        {
            //create watcher to monitor Email notifs JSON files
            this.SetupWatcher();

            //pending notifications, if any, will be sent            
            this.SendPendingNotifs();
        }
        private void SetupWatcher()
        {
            var nootifyDirToWatch = Paths.GetEmailNotifDir();
            Utilities.CreateDirectory(nootifyDirToWatch);

            // Only LastWrite changes raise Changed, so events come from content being written, and
            // Filter limits them to names ending in .altj.
            var watcher = new FileSystemWatcher
            {
                Path = nootifyDirToWatch,
                EnableRaisingEvents = true,
                Filter = "*.altj",
                NotifyFilter = NotifyFilters.LastWrite
            };
            watcher.Changed += OnProcessedEmail;
        }

        /// <summary>
        /// An email notification file was written,
        /// parse and send the email notification
        /// </summary>
        /// <param name="source">The sender of the event- watcher</param>
        /// <param name="args">Should contain the notif file path</param>

        private void OnProcessedEmail(object source, FileSystemEventArgs args)
        {
            try
            {
                string notifJson;
                // FileShare.ReadWrite lets the file be opened while another handle, such as the
                // writer's, still has it open for writing.
                using (FileStream sourceStream = new FileStream(args.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (StreamReader SourceReader = new StreamReader(sourceStream))
                    {
                        notifJson = SourceReader.ReadToEnd();
                    }
                }
                                
                var deserializationSettings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    MissingMemberHandling = MissingMemberHandling.Ignore
                };
                // Null values and unknown members are ignored, so extra fields do not fail
                // parsing; FilePath is taken from the JSON itself here, unlike the startup scan,
                // which replaces it.
                var processedNotif = JsonConvert.DeserializeObject<ProcessedNotification>(notifJson, deserializationSettings);
                
                notifSender.Add(processedNotif);                
            }
            catch (Exception e)
            {
                // Read and parse errors, such as a file removed before it could be opened, are
                // logged and this event is dropped.
                log.Error("Failed to add processed notification.", e, this);
            }
        }

        public void SendPendingNotifs()
        {
            var directory = new DirectoryInfo(Paths.GetEmailNotifDir());
            foreach (FileInfo file in directory.EnumerateFiles())
            {
                // UnauthorizedAccessException and a file that does not parse are handled per file;
                // any other exception from reading ends the loop.
                try
                {
                    // The comparison is case-sensitive, so a file ending in .ALTJ is skipped.
                    if (file.Extension != ".altj")
                    {
                        continue;
                    }

                    var fileName = file.FullName;
                    // The file is parsed the same way as files picked up by the watcher.
                    var deserializationSettings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    };
                    var processedNotif = JsonConvert.DeserializeObject<ProcessedNotification>(File.ReadAllText(fileName), deserializationSettings);
                    // An empty file deserializes to null and is skipped without an error.
                    if (processedNotif == null)
                    {
                        continue;
                    }
                    // The path is where the file was actually found, so deletion after sending
                    // targets this file even if the stored FilePath differs.
                    processedNotif.FilePath = fileName;

                    notifSender.Add(processedNotif);
                }
                catch (UnauthorizedAccessException e)
                {
                    log.Error("Failed to send pending notifications.", e, this);                        
                }
                catch (JsonException e)
                {
                    log.Error("Failed to send pending notifications.", e, this);
                }
            }
        }
    }
}
