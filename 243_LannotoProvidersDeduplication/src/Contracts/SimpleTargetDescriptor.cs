/*
 * Describes a restore target around a stream lease that is already open. Source and destination
 * path are the same value, and OpenRestoreStream hands back that one lease on every call instead
 * of opening anything, so the stream must exist before this descriptor is built.
 */
using Lannoto.Common.Tracing.Factories;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using System.IO;

namespace Lannoto.Providers.Deduplication.Contracts
{
    public class SimpleTargetDescriptor : ITargetDescriptor, IRenderableAsProperties
    {
        private readonly ILease<Stream> _lease; 

        public SimpleTargetDescriptor(ILease<Stream> streamLease, string sourcePath, string discKey)
        {
            _lease = streamLease;
            SourcePath = sourcePath;
            DestinationPath = sourcePath;
        }

        public string SourcePath { get; private set; }

        public string DestinationPath { get; private set; }

        public ILease<Stream> OpenRestoreStream()
        {
            return _lease;
        }

        public void RenderTo(System.Collections.Generic.IDictionary<string, object> props)
        {
            props["SourcePath"] = SourcePath;
            props["DestinationPath"] = DestinationPath;
        }
    }
}
