/*
 * Base class for JSON models: properties without a matching member are collected in OtherElements,
 * which can be filtered by key prefix and rendered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Providers.CoreStuff.Model;

public class JsonModelObject : IRenderableAsProperties
{
	[JsonExtensionData]
	public Dictionary<string, JsonElement> OtherElements { get; set; }

	public Dictionary<string, JsonElement> GetPropertyByIndex(String prefix)
	{
		// Returns null, not an empty map, when no unmatched properties were captured.
		return OtherElements
			?.Where(kvp => kvp.Key.StartsWith(prefix))
			.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
	}

	public virtual void RenderTo(IDictionary<string, object> props)
	{
		if (OtherElements != null && OtherElements.Any())
			props["OtherElements"] = OtherElements;
	}
}
