/*
 * Serializable container for the saved tracked-blocks details. It holds a version number and one
 * RealmTrackedBlocksDetails entry per realm, and RenderTo exposes both for tracing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Store.Services.Server.Deduplication
{
    [DataContract]
    [Serializable]
    internal class TrackedBlocksDetails : IRenderableAsProperties
    {
        [DataMember] public UInt32 Version { get; set; }
        [DataMember] public List<RealmTrackedBlocksDetails> AllRealmDetails { get; set; }

        public void RenderTo(IDictionary<String, Object> props)
        {
            props.Add(nameof(Version), Version);
            props.Add(nameof(AllRealmDetails), AllRealmDetails);
        }
    }
}
