/*
 * Adds the HTTP response object carried by an AWS SDK HttpErrorResponseException to the exception
 * field map and renders such exceptions through the shared ExceptionRenderer path.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;
using Amazon.Runtime.Internal;

namespace Lannoto.Store.Foundation.Providers.S3.Tracing
{
	internal class HttpErrorResponseExceptionRenderer : ExceptionRenderer, IRenderer<HttpErrorResponseException>
	{
		public override uint Precedence => 200;

		protected override void PopulateExtraFields(Exception ex, IDictionary<string, object> exceptionFields)
		{
			base.PopulateExtraFields(ex, exceptionFields);
			// Cast fails with InvalidCastException for any other exception type.
			var httpException = (HttpErrorResponseException)ex;
			exceptionFields["Response"] = httpException.Response;
		}

		public void Render(HttpErrorResponseException ex, IndentedTextWriter writer) => base.Render(ex, writer);
	}
}
