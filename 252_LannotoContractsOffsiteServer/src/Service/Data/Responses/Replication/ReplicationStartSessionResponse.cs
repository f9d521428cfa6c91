/*
 * Answers a start-session request. It returns the new session id, whether this is the first
 * version, and, for later versions, the last successful time and the source host OS. It also
 * returns a rollback flag and a flag set whose VmAttached bit is exposed through IsVmAttached.
 * RenderTo adds these values to a property dictionary after the base entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Replication;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication
{
    [DataContract]
    public class ReplicationStartSessionResponse : Obs.SharedContracts.Service.Data.Responses.BaseResponse
    {
        public ReplicationStartSessionResponse(Exception ex) : base(ex)
        {
        }

        /// <summary>
        /// An empty session GUID is rejected; it raises ArgumentNullException even though Guid is a
        /// value type.
        /// </summary>
        public ReplicationStartSessionResponse(Guid sessionId, bool isFirstVersion, DateTime lastSuccessful, bool needsRollback, HostOperatingSystemType hostOsType)
        {
            if (sessionId == default(Guid))
            {
                throw new ArgumentNullException("sessionId");
            }
            
            ReplicationSessionId = sessionId;
            IsFirstVersion = isFirstVersion;
            NeedsRollback = needsRollback;

            // For a first version, lastSuccessful and hostOsType are neither checked nor stored,
            // so they stay at their defaults.
            if (!isFirstVersion)
            {
                if (lastSuccessful == default(DateTime))
                {
                    throw new ArgumentNullException("lastSuccessful");
                }

                // Must be UTC: for example, a value from DateTime.Now has Kind Local and is
                // rejected, while DateTime.UtcNow passes.
                if (lastSuccessful.Kind != DateTimeKind.Utc)
                {
                    throw new ArgumentException("lastSuccessful");
                }

                if (hostOsType == HostOperatingSystemType.Unknown)
                {
                    throw new ArgumentException("hostOsType");
                }

                LastSuccessful = lastSuccessful;
                SourceVmHostOperatingSystemType = hostOsType;
            }
        }

        public ReplicationStartSessionResponse()
        {
            
        }

        [DataMember]
        public Guid ReplicationSessionId { get; set; }

        [DataMember]
        public bool IsFirstVersion { get; set; }

        [DataMember]
        public DateTime LastSuccessful { get; set; }

        [DataMember]
        public bool NeedsRollback { get; set; }

        [DataMember]
        public HostOperatingSystemType SourceVmHostOperatingSystemType { get; set; }

        /// <summary>
        /// No constructor sets the flags, so they start at zero and are changed only by assignment
        /// or through IsVmAttached.
        /// </summary>
        [DataMember]
        public ReplicationResponseFlags ReplicationResponseFlags { get; set; }
        
        public bool IsVmAttached
        {
            // Tests only the VmAttached bit; other bits in the flag set do not affect the result.
            get { return (ReplicationResponseFlags & ReplicationResponseFlags.VmAttached) != 0; }
            set
            {
                if (value)
                {
                    // OR sets the bit without touching the other flags.
                    ReplicationResponseFlags |= ReplicationResponseFlags.VmAttached;
                }
                else
                {
                    // AND with the complement clears only VmAttached.
                    ReplicationResponseFlags &= ~ReplicationResponseFlags.VmAttached;
                }
            }
        }

        public override void RenderTo(IDictionary<string, object> props)
        {
            // The base entries are written first, so a key reused here replaces the base value.
            base.RenderTo(props);
            props["ReplicationSessionId"] = ReplicationSessionId;
            props["IsFirstVersion"] = IsFirstVersion;
            props["LastSuccessful"] = LastSuccessful;
            props["NeedsRollback"] = NeedsRollback;
            props["SourceVmHostOperatingSystemType"] = SourceVmHostOperatingSystemType;
            props["ReplicationResponseFlags"] = ReplicationResponseFlags;
        }
    }
}
