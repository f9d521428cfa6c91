/*
 * Adds the WebException status code and its response object to the exception field map, then
 * renders through the shared ExceptionRenderer path.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Net;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Store.Foundation.Providers.S3.Tracing
{
	internal class WebExceptionRenderer : ExceptionRenderer, IRenderer<WebException>
	{
		public override uint Precedence => 200;

		protected override void PopulateExtraFields(Exception ex, IDictionary<string, object> exceptionFields)
		{
			base.PopulateExtraFields(ex, exceptionFields);
			var webException = (WebException)ex;
			exceptionFields["Status"] = webException.Status;
			// Response is null when no reply was received from the server, so a null entry here is
			// normal.
			exceptionFields["Response"] = webException.Response;
		}

		public void Render(WebException ex, IndentedTextWriter writer) => base.Render(ex, writer);
	}
}
