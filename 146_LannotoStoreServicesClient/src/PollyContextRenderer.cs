/*
 * Turns a Polly Context into a flat dictionary of its built-in keys plus every user item, then
 * passes that dictionary to the text renderer for tracing output.
 */
namespace Lannoto.Store.Services.Client
{
    using System.CodeDom.Compiler;
    using System.Collections.Generic;

    using Lannoto.Common.Tracing.Formatters;

    using Polly;

    /// <summary>
    /// Renders Polly <see cref="Context"/> into Tracing output.
    /// </summary>
    public class PollyContextRenderer : InstanceHolder, IRenderer<Context>
    {
        /// <inheritdoc/>
        public uint Precedence => 100;

        /// <inheritdoc/>
        public void Render(Context context, IndentedTextWriter writer)
        {
            var clonedObj = new Dictionary<string, object?>
            {
                { nameof(Context.PolicyKey), context.PolicyKey },
                { nameof(Context.OperationKey), context.OperationKey },
                { "CallId", context.CorrelationId },
            };

            // PolicyWrapKey is added only when it is set, so a policy that is not wrapped shows no
            // empty entry.
            if (context.PolicyWrapKey != null)
            {
                clonedObj.Add(nameof(Context.PolicyWrapKey), context.PolicyWrapKey);
            }

            foreach (var kvp in context)
            {
                // This uses the indexer rather than Add, so a context item with the same name as a
                // built-in key, such as CallId, overwrites that key instead of throwing.
                clonedObj[kvp.Key] = kvp.Value;
            }

            this.textRenderer.Render(clonedObj, writer);
        }
    }
}
