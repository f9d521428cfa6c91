/*
 * Declares a read-only source path, original path and size, also renderable as properties.
 */
namespace Lannoto.Store.Contracts;

using Lannoto.Common.Tracing.Formatters;

public interface ISourceDescriptor : IRenderableAsProperties
{
    string SourcePath { get; }
    string OriginalPath { get; }
    long SourceSize { get; }
}
