/*
 * Renders a WebResponse for tracing by copying its content length, content type, headers, mutual
 * authentication flag and response URI into a dictionary for the inherited textRenderer.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Net;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Store.Foundation.Providers.S3.Tracing
{
	internal class WebResponseRenderer : InstanceHolder, IRenderer<WebResponse>
	{
		public uint Precedence => 200;

		public void Render(WebResponse response, IndentedTextWriter writer)
		{
			var detail = new Dictionary<string, object>
			             {
				             {"ContentLength", response.ContentLength},
				             {"ContentType", response.ContentType},
				             {"Headers", response.Headers},
				             {"IsMutuallyAuthenticated", response.IsMutuallyAuthenticated},
				             {"ResponseUri", response.ResponseUri}
			             };
			// The headers collection is passed as one value, so its formatting is left to
			// textRenderer.
			textRenderer.Render(detail, writer);
		}
	}
}
