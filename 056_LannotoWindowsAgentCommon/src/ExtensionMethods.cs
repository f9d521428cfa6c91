namespace Lannoto.WindowsAgent.Common
{
	using Newtonsoft.Json;

	/// <summary>
	/// A common extension methods to be used by all classes
	/// </summary>
	public static class ExtensionMethods
	{
		/// <summary>
		/// Deep clones an object using Json
		/// </summary>
		/// <typeparam name="T">The type of the object to be cloned</typeparam>
		/// <param name="source">The source object to be cloned</param>
		/// <returns></returns>
		public static T DeepClone<T>(this T source)
		{
            if (source == null)
            {
                return default(T);
            }

			// Replace makes the copy use the deserialized collections instead of adding to
			// collections that the constructor already filled, which would duplicate items.
			var settings = new JsonSerializerSettings
			{
				ObjectCreationHandling = ObjectCreationHandling.Replace
			};

			// Only state that Json.NET serializes is copied. Private fields and ignored members
			// keep their default values in the clone.
			return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source), settings);
		}
	}
}
