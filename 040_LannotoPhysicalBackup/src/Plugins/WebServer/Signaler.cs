/*
 * Pushes agent events to every connected browser over SignalR. Each public On method turns its
 * argument into a payload, and Broadcast looks up the hub context, names the client method after
 * the SocketEventType value and sends the payload as a camel-cased JSON string. Every On method
 * catches and logs its own exceptions, so a failed serialization or hub call does not propagate to
 * the caller that raised the event.
 */
using System;
using System.Collections.Generic;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Data.Api.Job;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Mappers;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Lannoto.PhysicalBackup.Plugins.WebServer
{
    public class Signaler : ISignaler
    {
        private readonly ILogger logger;

        /// <summary>
        /// Created once per instance so that every broadcast uses camelCase property names,
        /// matching the Web API formatter settings.
        /// </summary>
        private readonly JsonSerializerSettings jsonSerializerSettings;

        public Signaler(ILogger logger)
        {
            this.logger = logger;

            jsonSerializerSettings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
        }

        /// <summary>
        /// The client method name is the enum member name, so SocketEventType.Activity invokes
        /// 'Activity' on the clients. The data is serialized beforehand, so clients receive a JSON
        /// string they must parse rather than an object.
        /// </summary>
        private void Broadcast(SocketEventType socketType, object data)
        {
            // The hub context is fetched from GlobalHost on every call rather than cached.
            var context = GlobalHost.ConnectionManager.GetHubContext<PhysicalBackup.Controllers.SignalerController>();
            ((IClientProxy)context.Clients.All).Invoke(Enum.GetName(typeof(SocketEventType), socketType), JsonConvert.SerializeObject(data, jsonSerializerSettings));
        }

        public void OnActivity(List<JobProgress> jobs)
        {
            try
            {
                var jobBriefObjects = new List<JobBrief>();

                // A null list throws here and the error is only logged; an empty list still
                // broadcasts an empty array.
                foreach (var job in jobs)
                {
                    // ShowMarquee is forced on whenever the status is InProgress, whatever the
                    // progress object says. A job with a null Progress throws and cancels the
                    // whole broadcast.
                    jobBriefObjects.Add(new JobBrief
                    {
                        Id = job.Id,
                        Visible = job.Visible,
                        AllowAbort = job.AllowAbort,
                        Cancelled = job.Cancelled,
                        JobOperationType = job.JobOperationType,
                        JobStatus = job.JobStatus,
                        Progress = new ProgressBrief
                        {
                            ShowMarquee = job.JobStatus == JobStatus.InProgress || job.Progress.ShowMarquee,
                            JobCode = job.Progress.JobCode,
                            Percentage = job.Progress.Percentage,
                            Message = job.Progress.Message
                        }
                    });
                }

                Broadcast(SocketEventType.Activity, jobBriefObjects);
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
                Broadcast(SocketEventType.Session, userSession);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        public void OnLicenseUpdate(LicenseInformation license)
        {
            try
            {
                // The license is mapped to its brief form before sending; the other events send
                // their arguments unchanged.
                Broadcast(SocketEventType.License, license.ToLicenseDetailsBrief());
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
                Broadcast(SocketEventType.StartFromScratch, sfsEventArgs);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        public void OnCmcConnectionStateUpdate(CmcConnectionState cmcConnectionState)
        {
            try
            {
                Broadcast(SocketEventType.CmcConnectionState, cmcConnectionState);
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
                Broadcast(SocketEventType.Notification, notificationDetails);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }
    }
}
