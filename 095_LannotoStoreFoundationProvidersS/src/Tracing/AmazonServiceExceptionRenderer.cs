/*
 * Collects the AWS service error type, code, request id, HTTP status and retry flag into the
 * exception field map, after the fields the general ExceptionRenderer adds, and renders
 * AmazonServiceException instances through the base Render.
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
		public override uint Precedence => 200;

		protected override void PopulateExtraFields(Exception ex, IDictionary<string, object> exceptionFields)
		{
			base.PopulateExtraFields(ex, exceptionFields);
			// The direct cast throws InvalidCastException if a non-service exception reaches this
			// method.
			var serviceException = (AmazonServiceException)ex;
			exceptionFields["ErrorType"] = serviceException.ErrorType;
			exceptionFields["ErrorCode"] = serviceException.ErrorCode;
			exceptionFields["RequestId"] = serviceException.RequestId;
			exceptionFields["StatusCode"] = serviceException.StatusCode;
			exceptionFields["Retryable"] = serviceException.Retryable;
		}

		public void Render(AmazonServiceException ex, IndentedTextWriter writer) => base.Render(ex, writer);
	}
}
