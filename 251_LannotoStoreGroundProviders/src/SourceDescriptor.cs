/*
 * Carries a source's path, original path and size, and copies them into a property dictionary
 * keyed by property name.
 */
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts;
using System.Collections.Generic;

namespace Lannoto.Store.Ground.Providers {
    public class SourceDescriptor : ISourceDescriptor, IRenderableAsProperties {
        public string SourcePath { get; set; }

        public string OriginalPath { get; set; }

        public long SourceSize { get; set; }

        public virtual void RenderTo(IDictionary<string, object> props) {
            // Add rejects keys already present, so rendering into a dictionary that already holds
            // these names throws.
            props.Add(nameof(SourcePath), SourcePath);
            props.Add(nameof(OriginalPath), OriginalPath);
            props.Add(nameof(SourceSize), SourceSize);
        }
    }
}
