/*
 * Turns events from the core service into SignalR broadcasts to every client connected to the
 * SignalerController hub. Each public handler maps or passes its payload to Broadcast. Broadcast
 * calls a client method named after the event type and sends the payload as a camelCase JSON
 * string. Each handler catches its own exceptions and logs them, so a failed broadcast is logged
 * rather than thrown back to the caller.
 */
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Api.Job;
using Lannoto.EndPointBackup.Contracts.Data.Manager;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Plugins.Agent.WebServer
{
    using Lannoto.EndPointBackup.Plugins.Agent.WebServer.Controllers;

    using SocketEventType = Contracts.Data.Api.SocketEventType;

    public class Signaler : ISignalerAgent
    {
        private readonly ILogger logger;

        private readonly JsonSerializerSettings jsonSerializerSettings;

        public Signaler(ILogger logger)
        {
            this.logger = logger;
            // Camel case matches the Web API formatter, so pushed objects carry the same property
            // names as API responses.
            this.jsonSerializerSettings = new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
        }

        private void Broadcast(SocketEventType socketType, object data)
        {
            // The hub context comes from the global connection manager, so broadcasts work outside
            // a hub call; clients handle a method such as JobProgress and parse the JSON string
            // themselves.
            var context = GlobalHost.ConnectionManager.GetHubContext<SignalerController>();

            ((IClientProxy)context.Clients.All).Invoke(Enum.GetName(typeof(SocketEventType), socketType), JsonConvert.SerializeObject(data, jsonSerializerSettings));
        }

        public void OnActivity(List<JobProgress> jobs)
        {
            try
            {
                // Projects each progress record into the brief form sent to clients; a null list,
                // or a null Progress on any job, throws and is caught below, which drops the whole
                // batch.
                var listJobs = new List<JobBrief>();

                foreach (var job in jobs)
                {
                    // ShowMarquee is forced on while a job is Starting: a Starting job whose
                    // Progress.ShowMarquee is false still sends true.
                    listJobs.Add(
                        new JobBrief()
                        {
                            Id = job.Id,
                            Visible = job.Visible,
                            AllowAbort = job.AllowAbort,
                            Cancelled = job.Cancelled,
                            JobOperationType = job.JobOperationType,
                            JobStatus = job.JobStatus,
                            Progress = new ProgressBrief()
                            {
                                ShowMarquee = job.JobStatus == JobStatus.Starting || job.Progress.ShowMarquee,
                                JobCode = job.Progress.JobCode,
                                Percentage = job.Progress.Percentage,
                                Message = job.Progress.Message
                            }
                        });
                }

                // The batch goes out as one message, even for a single job.
                this.Broadcast(SocketEventType.JobProgress, listJobs);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        public void OnSessionUpdate(UserSessionBrief userSession)
        {
            try
            {
                this.Broadcast(SocketEventType.UserSession, userSession);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        public void OnStartFromScratch(SfsEventArgs sfsEventArgs)
        {
            try
            {
                this.Broadcast(SocketEventType.SfsJob, sfsEventArgs);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        public void OnEpmConnectionStateUpdate(EpmConnectionState epmConnectionState)
        {
            try
            {
                // The full connection state is broadcast, not the brief form produced by
                // EpmMappers.
                this.Broadcast(SocketEventType.EpmConnectionState, epmConnectionState);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        public void OnNotification(NotificationDetailsBrief notificationDetails)
        {
            try
            {
                this.Broadcast(SocketEventType.Notification, notificationDetails);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }
    }
}
