using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using Xunit;

namespace Resources.Tests
{
    public class ResourceTests
    {

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }

        [Fact]
        public void EveryResourceClassInTheBuildFindsEachOfItsKeys()
        {
            var missing = new List<string>();
            int classes = 0;
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                if (Path.GetFileName(file).StartsWith("Microsoft.") || Path.GetFileName(file).StartsWith("xunit"))
                {
                    continue;
                }

                Assembly assembly;
                try
                {
                    assembly = Assembly.LoadFrom(file);
                }
                catch (BadImageFormatException)
                {
                    continue;
                }

                foreach (Type type in LoadableTypes(assembly))
                {
                    const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                    var managerProperty = type.GetProperty("ResourceManager", flags);
                    if (managerProperty?.PropertyType != typeof(ResourceManager) || type.GetField("resourceCulture", flags) == null)
                    {
                        continue;
                    }

                    classes++;
                    foreach (var property in type.GetProperties(flags).Where(p => p.PropertyType == typeof(string) && p.GetIndexParameters().Length == 0))
                    {
                        if (property.GetValue(null) == null)
                        {
                            missing.Add(type.FullName + "." + property.Name);
                        }
                    }
                }
            }

            Assert.True(classes >= 35, "resource classes found: " + classes);
            Assert.Empty(missing);
        }
    }
}
