/*
 * Pushes server events to every connected SignalR client. Each public handler wraps a single
 * Broadcast in its own try/catch, so a failure to serialize or send is logged and never reaches
 * the caller, such as a WCF callback.
 */
using System;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Contracts.Data.Licensing;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Plugins.Manager.WebServer.Controllers;
using Lannoto.EndPointBackup.Plugins.Manager.WebServer.Mappers;
using Lannoto.EndPointBackup.Contracts.Data;

namespace Lannoto.EndPointBackup.Plugins.Manager.WebServer
{
    public class Signaler : ISignalerManager
    {
        private readonly ILogger logger;
        /// <summary>
        /// Camel-case property names match the JSON that Web API returns, so browser code sees the
        /// same field names on both paths.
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
        /// The client method name is the enum member name, and the argument is a JSON string. For
        /// example, SocketEventType.Notification calls clients' "Notification" handler with
        /// serialized text, which clients must parse themselves.
        /// </summary>
        private void Broadcast(SocketEventType socketType, object data)
        {
            // The hub context comes from GlobalHost, so this works outside any hub instance and
            // needs the SignalR pipeline mapped in WebServerConfiguration.
            var context = GlobalHost.ConnectionManager.GetHubContext<SignalerController>();
            context.Clients.All.Invoke(
                Enum.GetName(typeof(SocketEventType), socketType),
                JsonConvert.SerializeObject(data, jsonSerializerSettings)
            );
        }

        public void OnActivity(string endpointId, JobProgress jobProgress)
        {
        }

        public void OnSessionUpdate(UserSessionBrief userSession)
        {
            try
            {
                Broadcast(SocketEventType.SessionStateChanged, userSession);
            }
            catch (Exception e)
            {
                logger.Error("Failed to session update.", e);
            }
        }

        public void OnLicenseUpdate(LicenseInformation license)
        {
            try
            {
                // Clients receive the brief form from LicenseMapper, not the full
                // LicenseInformation.
                Broadcast(SocketEventType.LicenseStateChanged, LicenseMapper.ToLicenseDetailsBrief(license));
            }
            catch (Exception e)
            {
                logger.Error("Failed to broadcast license update.", e);
            }
        }

        public void OnStartFromScratch(SfsEventArgs sfsEventArgs)
        {
            try
            {
                Broadcast(SocketEventType.StartFromScratch, sfsEventArgs);
            }
            catch (Exception e)
            {
                logger.Error("Failed to broadcast start from scratch event.", e);
            }
        }

        public void OnCmcConnectionStateUpdate(CmcConnectionState cmcConnectionState)
        {
            try
            {
                Broadcast(SocketEventType.CmcConnectionStateChanged, cmcConnectionState);
            }
            catch (Exception e)
            {
                logger.Error("Failed to broadcast CMC connection update.", e);
            }
        }

        public void OnEndpointCounts(EndpointCounts endpointCounts)
        {
            try
            {
                Broadcast(SocketEventType.EndpointCounts, endpointCounts);
            }
            catch (Exception e)
            {
                logger.Error("Failed to broadcast endpoint counts.", e);
            }
        }

        public void OnNotification(NotificationDetailsBrief notificationDetails)
        {
            try
            {
                Broadcast(SocketEventType.Notification, notificationDetails);
            }
            catch (Exception e)
            {
                logger.Error("Failed to broadcast notification.", e);
            }
        }
    }
}
