// Stands in for Topshelf: the host's configuration (names, recovery, start mode, account, the
// service and the command-line definitions that the program adds).
using System;
using System.Collections.Generic;
using Topshelf.Runtime;

namespace Topshelf.HostConfigurators
{
    public class HostConfigurator : HostSettings
    {
        private readonly string[] arguments;
        private readonly Dictionary<string, Action<string>> definitions = new Dictionary<string, Action<string>>(StringComparer.OrdinalIgnoreCase);

        internal HostConfigurator(string[] arguments)
        {
            this.arguments = arguments;
        }

        public string Name { get; private set; }

        public string DisplayName { get; private set; }

        internal Func<HostSettings, ConsoleRunHost> HostBuilder { get; set; }

        public void SetServiceName(string name)
        {
            Name = name;
        }

        public void SetDisplayName(string name)
        {
            DisplayName = name;
        }

        /// <summary>
        /// This method and RunAsLocalSystem have empty bodies in this stub. In Topshelf they set
        /// the start mode and the account an installed service gets, but nothing here records
        /// either.
        /// </summary>
        public void StartAutomatically()
        {
        }

        public void RunAsLocalSystem()
        {
        }

        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure)
        {
            configure(new ServiceRecoveryConfigurator());
        }

        public void AddCommandLineDefinition(string name, Action<string> callback)
        {
            definitions[name] = callback;
        }

        /// <summary>
        /// Hands each defined option of the command line to its callback: "-name:value",
        /// "-name=value" or "-name value" (a leading "/" or "--" works as "-").
        /// </summary>
        public void ApplyCommandLine()
        {
            for (var i = 0; i < arguments.Length; i++)
            {
                var option = arguments[i].TrimStart('-', '/');
                if (option.Length == arguments[i].Length)
                {
                    continue;
                }
                var separator = option.IndexOfAny(new[] { ':', '=' });
                var name = separator < 0 ? option : option.Substring(0, separator);
                if (!definitions.TryGetValue(name, out var callback))
                {
                    continue;
                }
                if (separator >= 0)
                {
                    callback(option.Substring(separator + 1));
                }
                else if (i + 1 < arguments.Length)
                {
                    callback(arguments[++i]);
                }
            }
        }
    }
}
