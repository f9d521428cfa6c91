/*
 * Each mapper is called in order: Map, then HasAmbiguousOptions against earlier matches, then
 * Save.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Lannoto.Apps.OverrideMigrator.Mappers
{
	interface IMapper
	{
		IEnumerable<string> Map(Dictionary<string, JObject> options);
		void Save();
		bool HasAmbiguousOptions(IEnumerable<string> mappedOptions);
	}
}
