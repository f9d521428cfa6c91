/*
 * Renders three SDK detail types in one class: RetryableDetails, IWebResponseData and DeleteError.
 * Each overload copies a few chosen properties into a name-to-value dictionary and passes it to
 * the textRenderer it inherits from InstanceHolder. Nothing else is written, so any property left
 * out of a dictionary is absent from traces. Unlike the exception renderers here, these types are
 * not exceptions, so no base fields are added.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;
using Amazon.Runtime;
using Amazon.Runtime.Internal.Transform;
using Amazon.S3.Model;

namespace Lannoto.Store.Foundation.Providers.S3.Tracing
{
	public sealed class S3Renderers : InstanceHolder, IRenderer<RetryableDetails>, IRenderer<IWebResponseData>, IRenderer<DeleteError>
	{
		/// <summary>
		/// Precedence is 200, the same value as the other renderers in this namespace.
		/// </summary>
		public new uint Precedence => 200;

		/// <summary>
		/// All three overloads go through this helper, so the output layout is decided only by
		/// textRenderer.
		/// </summary>
		private void TextRender(object detail, IndentedTextWriter writer) => textRenderer.Render(detail, writer);

		/// <summary>
		/// Only the throttling flag is traced.
		/// </summary>
		public void Render(RetryableDetails info, IndentedTextWriter writer) => TextRender(new Dictionary<string, object>
		                                                                                   {
			                                                                                   {"Throttling", info.Throttling}
		                                                                                   },
		                                                                                   writer);

		/// <summary>
		/// Only content length, content type, status code and the success flag are traced. Headers
		/// and body are not read.
		/// </summary>
		public void Render(IWebResponseData info, IndentedTextWriter writer) => TextRender(new Dictionary<string, object>
		                                                                                   {
			                                                                                   {"ContentLength", info.ContentLength},
			                                                                                   {"ContentType", info.ContentType},
			                                                                                   {"StatusCode", info.StatusCode},
			                                                                                   {"IsSuccessStatusCode", info.IsSuccessStatusCode}
		                                                                                   },
		                                                                                   writer);

		/// <summary>
		/// Only the code and message of a failed delete entry are traced, not its key or version
		/// id.
		/// </summary>
		public void Render(DeleteError value, IndentedTextWriter writer) => TextRender(new Dictionary<string, object>
		                                                                               {
			                                                                               {"Code", value.Code},
			                                                                               {"Message", value.Message},
		                                                                               },
		                                                                               writer);
	}
}
