/*
 * Renders an AmazonServiceException for tracing by adding its error type, error code, request id,
 * HTTP status code and retryable flag to the base exception fields. The S3 exception renderer
 * builds on these fields.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;
using Amazon.Runtime;

namespace Lannoto.Store.Foundation.Providers.S3.Tracing
{
	internal class AmazonServiceExceptionRenderer : ExceptionRenderer, IRenderer<AmazonServiceException>
	{
		/// <summary>
		/// The AmazonS3Exception renderer inherits this precedence of 200.
		/// </summary>
		public override uint Precedence => 200;

		protected override void PopulateExtraFields(Exception ex, IDictionary<string, object> exceptionFields)
		{
			base.PopulateExtraFields(ex, exceptionFields);
			// The cast fails for any exception that is not an AmazonServiceException.
			var ex2 = (AmazonServiceException)ex;
			exceptionFields["ErrorType"] = ex2.ErrorType;
			exceptionFields["ErrorCode"] = ex2.ErrorCode;
			exceptionFields["RequestId"] = ex2.RequestId;
			exceptionFields["StatusCode"] = ex2.StatusCode;
			exceptionFields["Retryable"] = ex2.Retryable;
		}

		public void Render(AmazonServiceException ex, IndentedTextWriter writer) => base.Render(ex, writer);
	}
}
