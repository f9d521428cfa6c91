/*
 * Carries a stored object's plaintext checksum, length and optional retention date, and renders
 * them for tracing with the length formatted by StringUtils.FormatBytesNicely.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Utils;

namespace Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api
{
    public class ObjectMetadata : IRenderableAsProperties
    {
        public byte[] PlaintextChecksum;
        public long Length;
        public DateTime? RetainUntilDateUtc;

        public void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(PlaintextChecksum)] = PlaintextChecksum;
            props[nameof(Length)] = StringUtils.FormatBytesNicely(Length);
            // The retention date is written only when set, so objects with no retention date get
            // no such entry.
            if (RetainUntilDateUtc != null)
                props[nameof(RetainUntilDateUtc)] = RetainUntilDateUtc;
        }
    }
}
