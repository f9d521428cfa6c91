using Lannoto.Common.Tracing.Formatters;
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Contains data for a specified operation.
    /// </summary>
    public class OperationDescriptor : IRenderableAsProperties
    {
        public readonly Guid JobId;
        public readonly Guid OperationId;
        public readonly string ServiceAuthToken;
        public readonly DateTime OperationStartTimeUtc;
        public readonly SessionType SessionType;
        public readonly string StoreServiceIpOverride;
        public bool DisconnectedOperation;

        /// <summary>
        /// creates a new instance
        /// </summary>
        /// <param name="jobId">
        /// In case of a maintenance job the operationid is new and random.
        /// Otherwise the jobid is the operationid.
        /// </param>
        /// <param name="sessionType">
        /// specifies the session type (is this a backup/maintenance/restore etc.)
        /// </param>
        /// <param name="disconnectedOperation">
        /// is it am operation without feedback from ground
        /// </param>
        /// <param name="storeServiceIpOverride">IP or FQDN of the ground that will be used for communication</param>
        public OperationDescriptor(Guid jobId, string serviceAuthToken, DateTime operationStartTimeUtc,
                                   SessionType sessionType, bool disconnectedOperation, string storeServiceIpOverride = null)
        {
            // An empty Guid is rejected, since OperationId is derived from it for every session
            // type except maintenance.
            if (jobId == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(jobId), "JobId must be supplied");
            }

            if (operationStartTimeUtc.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Operation start time must be UTC", nameof(operationStartTimeUtc));
            }

            JobId = jobId;
            OperationStartTimeUtc = operationStartTimeUtc;
            ServiceAuthToken = serviceAuthToken;
            SessionType = sessionType;
            // Normalized to empty, so only a non-empty value counts as an override.
            StoreServiceIpOverride = storeServiceIpOverride ?? string.Empty;
            DisconnectedOperation = disconnectedOperation;
            // Maintenance operations get a new random id; all others reuse the job id.
            OperationId = SessionType == SessionType.Maintenance ? Guid.NewGuid() : jobId;
        }

        public virtual void RenderTo(IDictionary<string, object> props)
        {
            // Uses Add, so props must not already contain these keys or an ArgumentException is
            // thrown.
            props.Add("Type", GetType().Name);
            props.Add(nameof(JobId), JobId.ToString("N"));
            props.Add(nameof(OperationId), OperationId.ToString("N"));
            props.Add(nameof(OperationStartTimeUtc), OperationStartTimeUtc);
            props.Add(nameof(SessionType), SessionType);
            props.Add(nameof(DisconnectedOperation), DisconnectedOperation);
            // Only whether an override exists is rendered, not the address.
            props.Add("IP address set", !string.IsNullOrEmpty(StoreServiceIpOverride));
        }
    }
}
