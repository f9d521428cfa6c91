/*
 * Renders a table-SDK StorageException. The general exception output comes first. If request
 * information exists, a "RequestResult:" heading follows, with that result rendered one level
 * deeper by TableRequestResultRenderer.
 */
using System.CodeDom.Compiler;
using Lannoto.Common.Tracing.Formatters;
using Microsoft.Azure.Cosmos.Table;

namespace Lannoto.Store.Foundation.Providers.Azure.Helpers
{
    /// <summary>
    /// Formats a StorageException (coming from the Tables SDK)
    /// </summary>
    public class TableExceptionRenderer : IRenderer<StorageException>
    {
        private static readonly ExceptionRenderer CoRenderer = new ExceptionRenderer();
        private static readonly TableRequestResultRenderer requestResultRenderer = new TableRequestResultRenderer();

        public uint Precedence => 1000;

        public void Render(StorageException ex, IndentedTextWriter writer)
        {
            // Unlike the blob-SDK renderer, this does not place the request information in Data.
            // It writes it as a separate section.
            CoRenderer.Render(ex, writer);

            if (ex.RequestInformation != null)
            {
                writer.WriteLine("RequestResult:");
                writer.Indent++;
                // The finally restores the indent even if the nested render throws, so later
                // output is not left indented.
                try
                {
                    requestResultRenderer.Render(ex.RequestInformation, writer);
                }
                finally
                {
                    writer.Indent--;
                }
            }
        }
    }
}
