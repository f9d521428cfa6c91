/*
 * Greeting message that holds a VersionInfo and an optional array of capability strings,
 * renderable as properties.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Providers.CoreStuff.Model;

namespace Lannoto.Providers.Proxmox.Model.Qmp
{
	public sealed class Greeting : JsonModelObject, IRenderableAsProperties
	{
		[JsonPropertyName("version")]
		public VersionInfo Version
		{
			get;
			set;
		}

		[JsonPropertyName("capabilities")]
		public string[]? Capabilities
		{
			get;
			set;
		}
		public override void RenderTo(IDictionary<string, object> props)
		{
			// Version is written even when it is null. Capabilities goes through AddOptional, and
			// an empty JSON array stays an empty array rather than null.
			props["Version"] = Version;
			props.AddOptional("Capabilities", Capabilities);
			base.RenderTo(props);
		}
	}
}
