/*
 * Presents JSON properties named by a prefix plus an integer, such as net0 and net1, as a
 * dictionary keyed by that integer. Entries are decoded lazily into a cache from a shared property
 * map. Every write or removal goes to both the cache and that map, so the map can be serialized
 * again. Changes made to the map from elsewhere are not seen until ClearCache drops the cache.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Providers.CoreStuff.Model.Pve;

/// <summary>
/// Proxies properties with suffixed integers (e.g. net0, net1, net2) as a numerically keyed map (NOT rigidly
/// numerically ordered, keys are arbitrary).
/// 
/// The <see cref="Prefix"/> is mandatory.
/// </summary>
/// <typeparam name="T"></typeparam>
public sealed class NumberedProperty<T> : IDictionary<long, T>, IRenderable
{
	/// <summary>
	/// The source map is held by reference, so edits made through this object change the owner's
	/// property map. Conversion falls back to the PVE serializer options when no callbacks are
	/// given.
	/// </summary>
	public NumberedProperty(string prefix, Dictionary<string, JsonElement> sourceMap,
		Func<JsonElement, T> fromJsonElement = null, Func<T, JsonElement> toJsonElement = null)
	{
		Prefix = prefix;
		_sourceMap = sourceMap;
		_fromJsonElement = fromJsonElement ?? Deserialize;
		_toJsonElement = toJsonElement ?? Serialize;
	}

	public readonly string Prefix;

	public static T Deserialize(JsonElement json)
	{
		return JsonSerializer.Deserialize<T>(json, PveModelContext.JsonSerializerOptions);
	}

	public static JsonElement Serialize(T value)
	{
		return JsonSerializer.SerializeToElement(value, PveModelContext.JsonSerializerOptions);
	}

	private readonly Dictionary<string, JsonElement> _sourceMap;
	private readonly Func<JsonElement, T> _fromJsonElement;
	private readonly Func<T, JsonElement> _toJsonElement;
	private Dictionary<long, T> _cacheMap;

	private Dictionary<long, T> CacheMap
	{
		get
		{
			if (_cacheMap == null)
			{
				_cacheMap = new Dictionary<long, T>();
				foreach (KeyValuePair<string, JsonElement> kvp in _sourceMap)
				{
					// The text after the prefix must be digits only, so net0 gives 0 and net10
					// gives 10, while netx or net-1 are skipped. If two keys give the same index,
					// such as net1 and net01, Add throws.
					if (kvp.Key.StartsWith(Prefix)
						&& long.TryParse(kvp.Key.Substring(Prefix.Length), NumberStyles.None,
							CultureInfo.InvariantCulture, out long index))
					{
						T value = _fromJsonElement(kvp.Value);
						_cacheMap.Add(index, value);
					}
				}
			}

			return _cacheMap;
		}
	}

	public void ClearCache()
	{
		_cacheMap = null;
	}

	private string GetSourceKey(long key)
	{
		// Keys are rebuilt without leading zeros, so index 1 always maps to net1.
		return Prefix + key.ToString(CultureInfo.InvariantCulture);
	}

	public T this[long key]
	{
		get => CacheMap[key];
		set
		{
			CacheMap[key] = value;
			_sourceMap[GetSourceKey(key)] = _toJsonElement(value);
		}
	}

	public ICollection<long> Keys => CacheMap.Keys;
	public ICollection<T> Values => CacheMap.Values;
	public int Count => CacheMap.Count;

	public bool IsReadOnly => false; // We're unrestricted (if we wanted a RO-decorator, that would be easy)

	public void Add(long key, T value)
	{
		// The cache is updated first, so a duplicate key throws before the source map is touched.
		CacheMap.Add(key, value);
		_sourceMap.Add(GetSourceKey(key), _toJsonElement(value));
	}

	public void Add(KeyValuePair<long, T> item)
	{
		Add(item.Key, item.Value);
	}

	public void Clear()
	{
		// Only keys known to the cache are removed from the source map; its other entries stay.
		foreach (long key in CacheMap.Keys)
		{
			_sourceMap.Remove(GetSourceKey(key));
		}

		_cacheMap.Clear();
	}

	public bool Contains(KeyValuePair<long, T> item) => CacheMap.Contains(item);

	public bool ContainsKey(long key) => CacheMap.ContainsKey(key);

	public void CopyTo(KeyValuePair<long, T>[] array, int arrayIndex) =>
		((ICollection<KeyValuePair<long, T>>)CacheMap).CopyTo(array, arrayIndex);

	public IEnumerator<KeyValuePair<long, T>> GetEnumerator() => CacheMap.GetEnumerator();

	//IEnumerable.GetEnumerator
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => ((IEnumerable<KeyValuePair<long, T>>)this).GetEnumerator();

	public bool Remove(long key)
	{
		if (CacheMap.Remove(key))
		{
			_sourceMap.Remove(GetSourceKey(key));
			return true;
		}

		return false;
	}

	public bool Remove(KeyValuePair<long, T> item)
	{
		// An entry is removed only when its stored value also equals the given one, using the
		// default equality of T.
		if (((ICollection<KeyValuePair<long, T>>)CacheMap).Remove(item))
		{
			_sourceMap.Remove(GetSourceKey(item.Key));
			return true;
		}

		return false;
	}

	public bool TryGetValue(long key, out T value) => CacheMap.TryGetValue(key, out value);

	public void RenderTo(IndentedTextWriter writer)
	{
		using DictionaryRenderer renderer = new DictionaryRenderer();
		renderer.Render(CacheMap, writer);
	}
}
