using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts.OptionSupport;
using Newtonsoft.Json;

namespace Lannoto.Store.Kernel.OptionSupport
{
    /// <summary>
    /// Reads and writes options as JSON objects, one file per options type, named after its
    /// DataContract name or else its type name. A missing file or member keeps the default.
    /// </summary>
    public class JsonOptionsLoader : IOptionsLoader, IOptionsSaver
    {
        private readonly IOptionsPathProvider pathProvider;
        private readonly object fileLock = new object();

        public JsonOptionsLoader(IOptionsPathProvider pathProvider)
        {
            this.pathProvider = pathProvider ?? throw new ArgumentNullException(nameof(pathProvider));
        }

        public T LoadOptions<T>() where T : IOptions
        {
            var options = (T)Activator.CreateInstance(typeof(T), true);
            string path = GetPath(typeof(T));
            string json;
            lock (fileLock)
            {
                json = File.Exists(path) ? File.ReadAllText(path) : "{}";
            }

            // Populating runs the options' deserialization callbacks, so defaults are set before
            // and the values validated after, for stored and default values alike; a value out of
            // range throws as the callback threw it.
            try
            {
                JsonConvert.PopulateObject(json, options);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            Tracer.Debug($"Loaded options {typeof(T).Name} from {path}", options);
            return options;
        }

        public void SaveOptions<T>(T options) where T : IOptions
        {
            string path = GetPath(options.GetType());
            string json = JsonConvert.SerializeObject(options, Formatting.Indented);
            lock (fileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temporaryPath = path + ".tmp";
                File.WriteAllText(temporaryPath, json);
                if (File.Exists(path))
                    File.Replace(temporaryPath, path, null);
                else
                    File.Move(temporaryPath, path);
            }
            Tracer.Debug($"Saved options {options.GetType().Name} to {path}", options);
        }

        private string GetPath(Type optionsType)
        {
            string name = optionsType.GetCustomAttribute<DataContractAttribute>()?.Name ?? optionsType.Name;
            return pathProvider.GetOptionsPath(optionsType, name);
        }
    }
}
