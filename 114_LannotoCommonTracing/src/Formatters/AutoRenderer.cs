/*
 * Renders any object by reflection. It reads the object's public instance fields and readable,
 * non-indexed properties in name order and collects their values into a name-to-value dictionary.
 * The text renderer then writes that dictionary. The member list is built once per runtime type
 * and reused through a static cache, while the getters run on every call. info must not be null,
 * because GetType is called on it first.
 */
namespace Lannoto.Common.Tracing.Formatters
{
    using Lannoto.Common.Tracing;
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Renderer that takes care of all public fields and readable properties of an object.
    /// </summary>
    public class AutoRenderer : InstanceHolder
    {
        private AutoRenderer() { }
        public static AutoRenderer Instance = new AutoRenderer();

        /// <summary>
        /// Keyed by runtime type, and shared by every caller of the single instance. Each value is
        /// the name-ordered list of member names paired with getters.
        /// </summary>
        private static ConcurrentDictionary<Type, IEnumerable<(string, Func<object, object>)>> _cachedMembers = new ConcurrentDictionary<Type, IEnumerable<(string, Func<object, object>)>>();

        /// <summary>
        /// Automatically renders the given object to the given <see cref="IndentedTextWriter"/>.
        /// </summary>
        /// <param name="info">The object to render.</param>
        /// <param name="writer">The writer to render the object to.</param>
        public void AutoRender(object info, IndentedTextWriter writer)
        {
            Type type = info.GetType();
            // Under concurrent first use of a type, GetOrAdd may run this factory more than once,
            // but only one list is stored and returned.
            var members = _cachedMembers.GetOrAdd(type, (keyType) =>
            {
                var memInf = new List<(string, Func<object, object>)>();
                MemberInfo[] membersMetaData = keyType.FindMembers(MemberTypes.Field | MemberTypes.Property, BindingFlags.Public | BindingFlags.Instance, null, null);
                // Sorting by name fixes the output order, e.g. a member Age is listed before Name.
                foreach (var memberInfo in membersMetaData.OrderBy(mi => mi.Name))
                {
                    switch (memberInfo.MemberType)
                    {
                        case MemberTypes.Field:
                            memInf.Add((memberInfo.Name, x => ((FieldInfo)memberInfo).GetValue(x)));
                            break;
                        case MemberTypes.Property:
                            var propertyInfo = (PropertyInfo)memberInfo;
                            var indexParams = propertyInfo.GetIndexParameters();
                            // Indexers need arguments and write-only properties have no getter, so
                            // both are skipped.
                            if (propertyInfo.CanRead && indexParams.Length == 0)
                            {
                                memInf.Add((memberInfo.Name, x => propertyInfo.GetValue(x)));
                            }

                            break;
                    }
                }
                return memInf;
            });

            // Only the member list is cached; values are read fresh from info on each call.
            var properties = new Dictionary<string, object>();
            foreach (var elem in members)
            {
                properties.Add(elem.Item1, elem.Item2(info));
            }

            textRenderer.Render(properties, writer);
        }

    }
}
