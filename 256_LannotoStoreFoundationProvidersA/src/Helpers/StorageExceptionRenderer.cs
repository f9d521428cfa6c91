/*
 * Renders a blob-SDK StorageException. Any request information is first copied into the
 * exception's Data, and the general ExceptionRenderer then does the formatting.
 */
using System.CodeDom.Compiler;
using Lannoto.Common.Tracing.Formatters;
using Microsoft.Azure.Storage;

namespace Lannoto.Store.Foundation.Providers.Azure.Helpers
{
    /// <summary>
    /// Formats a StorageException (coming from the Blobs SDK)
    /// </summary>
    public class StorageExceptionRenderer : IRenderer<StorageException>
    {
        private static readonly ExceptionRenderer CoRenderer = new ExceptionRenderer();

        public uint Precedence => 1000;

        public void Render(StorageException ex, IndentedTextWriter writer)
        {
            if (ex.RequestInformation != null)
            {
                // This changes the exception object itself. The entry stays after rendering and is
                // overwritten on each later render.
                ex.Data["RequestInformation"] = ex.RequestInformation;
            }

            CoRenderer.Render(ex, writer);
        }
    }
}
