using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Lannoto.PhysicalBackup.Common
{
    /// <summary>
    /// Leaves out the named properties of a type (and of types derived from it) when serializing
    /// or deserializing.
    /// </summary>
    public class PropertyIgnoreSerializerContractResolver : DefaultContractResolver
    {
        private readonly Dictionary<Type, HashSet<string>> ignores = new Dictionary<Type, HashSet<string>>();

        public void IgnoreProperty(Type type, params string[] propertyNames)
        {
            if (!ignores.ContainsKey(type))
            {
                ignores[type] = new HashSet<string>();
            }

            ignores[type].UnionWith(propertyNames);
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            foreach (var ignore in ignores)
            {
                if (ignore.Key.IsAssignableFrom(property.DeclaringType) && ignore.Value.Contains(property.PropertyName))
                {
                    property.ShouldSerialize = _ => false;
                    property.Ignored = true;
                }
            }

            return property;
        }
    }
}
