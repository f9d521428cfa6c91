/*
 * Formats a CloudBlob for trace output as a dictionary of name, URI and, when properties are
 * present, length, and passes the dictionary to one shared DictionaryRenderer. The renderer
 * reports a fixed precedence of 1000.
 */
using Lannoto.Common.Tracing.Formatters;
using Microsoft.Azure.Storage.Blob;
using System.Collections.Generic;
using System.CodeDom.Compiler;

namespace Lannoto.Store.Foundation.Providers.Azure.Helpers
{
    public class CloudBlobRenderer : IRenderer<CloudBlob>
    {
        static readonly DictionaryRenderer CoRenderer = new DictionaryRenderer();
        public uint Precedence => 1000;

        public void Render(CloudBlob blob, IndentedTextWriter writer)
        {
            var dict = new Dictionary<string, object>() {
                {"Name", blob.Name },
                {"Uri", blob.Uri},
            };
            if (blob.Properties != null)
            {
                dict.Add("Length", blob.Properties.Length);
            }
            CoRenderer.Render(dict, writer);
        }
    }
}
