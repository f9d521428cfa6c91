using System;
using Newtonsoft.Json.Serialization;

namespace WelleRix.Sdk.Base.Helpers
{
    /// <summary>
    /// Writes type names in the form a .NET Core reader resolves: types of mscorlib are named as
    /// System.Private.CoreLib, and read back the other way.
    /// </summary>
    internal class NetCoreSerializationBinder : ISerializationBinder
    {
        private const string FrameworkCoreLibrary = "mscorlib";
        private const string NetCoreCoreLibrary = "System.Private.CoreLib";

        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            assemblyName = serializedType.Assembly.GetName().Name.Replace(FrameworkCoreLibrary, NetCoreCoreLibrary);
            typeName = serializedType.FullName.Replace(FrameworkCoreLibrary, NetCoreCoreLibrary);
        }

        public Type BindToType(string assemblyName, string typeName)
        {
            var name = typeName.Replace(NetCoreCoreLibrary, FrameworkCoreLibrary);
            return Type.GetType(assemblyName == null ? name : name + ", " + assemblyName.Replace(NetCoreCoreLibrary, FrameworkCoreLibrary), true);
        }
    }
}
