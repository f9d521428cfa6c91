/*
 * Error class and description parsed from JSON, which can also be rendered as properties.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Providers.CoreStuff.Model;

namespace Lannoto.Providers.Proxmox.Model.Qmp
{
	public sealed class ErrorInfo : JsonModelObject, IRenderableAsProperties
	{
		[JsonPropertyName("class")]
		public string Class
		{
			get;
			set;
		}

		[JsonPropertyName("desc")]
		public string Desc
		{
			get;
			set;
		}

		/// <summary>
		/// Returns only Class, so Desc does not appear in the string form, and the result is null
		/// when Class is null.
		/// </summary>
		public override string ToString()
		{
			return Class;
		}

		/// <summary>
		/// Both keys are written even when their values are null.
		/// </summary>
		public override void RenderTo(IDictionary<string, object> props)
		{
			props["Class"] = Class;
			props["Desc"] = Desc;
			base.RenderTo(props);
		}
	}
}
