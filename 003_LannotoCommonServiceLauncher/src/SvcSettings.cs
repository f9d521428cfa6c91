/*
 * Loads the service name and plugin list from an XML settings file using XmlSerializer. Read turns
 * a missing file into a FileNotFoundException with a clearer message and wraps every other failure
 * in a general exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Lannoto.Common.ServiceLauncher
{
    [Serializable]
    public class SvcSettings
    {
        private const string Category = nameof(SvcSettings);

        public string ServiceName { get; set; }
        /// <summary>
        /// Get-only: XmlSerializer adds deserialized entries to the list the constructor created,
        /// and an empty element leaves a count of zero.
        /// </summary>
        public List<Plugin> Plugins { get; }

        public SvcSettings()
        {
            Plugins = new List<Plugin>();
        }

        public static SvcSettings Read(string filename)
        {
            var settings = new SvcSettings();
            // The first instance only supplies the type to the serializer and is then replaced by
            // the deserialized object.
            var xmlSerializer = new XmlSerializer(settings.GetType());

            try
            {
                using (var fileStream = new StreamReader(filename))
                {
                    settings = (SvcSettings)xmlSerializer.Deserialize(fileStream);
                }
            }
            catch (FileNotFoundException fnfe)
            {
                // Keeps the original exception as the inner exception, so the file name that was
                // attempted stays available.
                throw new FileNotFoundException("Lannoto Service Host requires Settings.xml for Plugin listing.", fnfe);
            }
            catch (Exception exception)
            {
                throw new Exception("Failed loading Settings.xml", exception);
            }

            return settings;
        }
    }
}
