using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.HyperV.HyperVConfigParser
{
    /// <summary>
    /// Rewrites the XML configuration of a restored Hyper-V virtual machine: each method works on
    /// the .xml configuration files under the restore folder.
    /// </summary>
    public class HyperVRestoreConfigParser : IHyperVRestoreConfigParser
    {
        private const string SnapshotsDataRoot = "//global_settings/snapshots/data_root";

        public void GetSnapshotDataRoot(string restoreFolder, ILogProvider logger)
        {
            foreach (string configFile in GetConfigFiles(restoreFolder))
            {
                var parser = new ParseXml(configFile);
                if (parser.Load() > 0)
                {
                    Log(logger, MethodBase.GetCurrentMethod().Name, configFile + ": snapshot data root " + parser.GetSingleNodeValue_byXpath(SnapshotsDataRoot));
                }
            }
        }

        public void ReplacePoweredOnTime(string restoreFolder, ILogProvider logger)
        {
            foreach (string configFile in GetConfigFiles(restoreFolder))
            {
                var parser = new ParseXml(configFile);
                if (parser.Load() == 0)
                {
                    continue;
                }

                // Stored as a Windows file time, as HyperVConfig reads it back.
                parser.SetNodeValue("properties.last_powered_on_time", DateTime.Now.ToFileTimeUtc().ToString());
                parser.Save();
                Log(logger, MethodBase.GetCurrentMethod().Name, "Last powered on time replaced in " + configFile);
            }
        }

        /// <summary>
        /// Each before/after pair is replaced in the configuration text, ignoring case; a
        /// configuration file whose name holds a "before" value is renamed to match. With
        /// disableNetworkAdapters the adapters lose their switch connection.
        /// </summary>
        public void RestoreAs(string restoreFolder, List<string[]> beforeAfterList, bool disableNetworkAdapters, ILogProvider logger)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            foreach (string configFile in GetConfigFiles(restoreFolder))
            {
                // Hyper-V writes its configuration in UTF-16; the file is written back in the
                // encoding it was read in, which its XML declaration names.
                string text;
                Encoding encoding;
                using (var reader = new StreamReader(configFile, true))
                {
                    text = reader.ReadToEnd();
                    encoding = reader.CurrentEncoding;
                }

                string fileName = Path.GetFileName(configFile);
                foreach (string[] beforeAfter in beforeAfterList)
                {
                    text = Regex.Replace(text, Regex.Escape(beforeAfter[0]), beforeAfter[1].Replace("$", "$$"), RegexOptions.IgnoreCase);
                    fileName = Regex.Replace(fileName, Regex.Escape(beforeAfter[0]), beforeAfter[1].Replace("$", "$$"), RegexOptions.IgnoreCase);
                }

                if (disableNetworkAdapters)
                {
                    var document = new XmlDocument();
                    document.LoadXml(text);
                    foreach (XmlNode switchName in document.SelectNodes("//AltSwitchName"))
                    {
                        switchName.InnerText = string.Empty;
                    }

                    text = document.OuterXml;
                }

                File.WriteAllText(configFile, text, encoding);
                Log(logger, methodName, "Substitutions written to " + configFile);

                if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !string.Equals(fileName, Path.GetFileName(configFile), StringComparison.OrdinalIgnoreCase))
                {
                    string renamed = Path.Combine(Path.GetDirectoryName(configFile), fileName);
                    File.Move(configFile, renamed);
                    Log(logger, methodName, "Renamed " + configFile + " to " + renamed);
                }
            }
        }

        private static IEnumerable<string> GetConfigFiles(string restoreFolder)
        {
            return Directory.GetFiles(restoreFolder, "*.xml", SearchOption.AllDirectories);
        }

        private void Log(ILogProvider logger, string methodName, string message)
        {
            logger?.Trace(logger.GetTypeMethodLabel(GetType().ToString(), methodName), message);
        }
    }
}
