/*
 * Describes one pending change to an endpoint, made of a change kind plus flags and a processing
 * time, and flattens it into a property dictionary for tracing through IRenderableAsProperties.
 */
using System;
using System.Collections.Generic;

using Lannoto.Common.Tracing.Formatters;
using Lannoto.EndPointBackup.Contracts.Data;

namespace Lannoto.EndPointBackup.Providers.Manager.EndPointManagerService
{
    /// <summary>
    /// Kind of change a SettingsChange carries; it is rendered under the key ChangeType.
    /// </summary>
    public enum ChangeType
    {
        GenerateSettings,
        DeleteEndpointData,
        DisableEndpoint,
        EnableEndpoint
    }

    public class SettingsChange : IRenderableAsProperties
    {
        public ChangeType ChangeType { get; set; }

        public EndpointInfo EndpointInfo { get; set; }

        public bool ForceRealmSelection { get; set; }
        public bool GenerateEntityTokens { get; set; }
        public bool PushEndpointSettings { get; set; }
        public DateTime ProcessingTime { get; set; }
        public string PreviousEndpointId { get; set; }
        public bool ForceBackupAfterSettingsChange { get; set; }
        public bool EndpointDeleted { get; set; }
        /// <summary>
        /// Writes the endpoint's own properties first, when an endpoint is set, then one entry per
        /// field of this change keyed by its property name through nameof, so renaming a property
        /// renames its key.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            // With no EndpointInfo, only this change's own entries are written.
            EndpointInfo?.RenderTo(props);
            props.Add(nameof(ChangeType), ChangeType);
            props.Add(nameof(ProcessingTime), ProcessingTime);
            props.Add(nameof(EndpointDeleted), EndpointDeleted);
            props.Add(nameof(PreviousEndpointId), PreviousEndpointId);
            props.Add(nameof(ForceRealmSelection), ForceRealmSelection);
            props.Add(nameof(GenerateEntityTokens), GenerateEntityTokens);
            props.Add(nameof(PushEndpointSettings), PushEndpointSettings);
            props.Add(nameof(ForceBackupAfterSettingsChange), ForceBackupAfterSettingsChange);
        }
    }
}
