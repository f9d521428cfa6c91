/*
 * Extends the service-exception field set with the S3 request identifiers and raw response body,
 * inheriting Precedence and rendering through the parent's Render.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;
using Amazon.S3;

namespace Lannoto.Store.Foundation.Providers.S3.Tracing
{
	internal class AmazonS3ExceptionRenderer : AmazonServiceExceptionRenderer, IRenderer<AmazonS3Exception>
	{
		protected override void PopulateExtraFields(Exception ex, IDictionary<string, object> exceptionFields)
		{
			// Base fields go in first; the indexer assignments below replace any key already
			// present.
			base.PopulateExtraFields(ex, exceptionFields);
			var s3Exception = (AmazonS3Exception)ex;
			exceptionFields["AmazonId2"] = s3Exception.AmazonId2;
			exceptionFields["AmazonCloudFrontId"] = s3Exception.AmazonCloudFrontId;
			exceptionFields["ResponseBody"] = s3Exception.ResponseBody;
		}

		public void Render(AmazonS3Exception ex, IndentedTextWriter writer) => base.Render(ex, writer);
	}
}
