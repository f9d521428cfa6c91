/*
 * Saves and loads a queue of restore notifications as an XML file whose root element is
 * RestoreNotificationQueue. Serialize creates the target directory when it is absent and writes
 * the whole instance over any existing file. Deserialize reads that file back into a new instance.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Lannoto.Contracts.Data.Notifications;

namespace Lannoto.Providers.Notifications
{
    [System.Serializable]
    [XmlRoot("RestoreNotificationQueue")]
    public class RestoreNotificationQueue
    {
        [XmlIgnore]
        private List<RestoreNotification> queue = new List<RestoreNotification>();

        /// <summary>
        /// Each restore notification becomes a separate Queue element directly beneath the root. A
        /// new instance starts with an empty list rather than null.
        /// </summary>
        [XmlElement("Queue")]
        public List<RestoreNotification> Queue
        {
            get { return queue; }
            set { queue = value; }
        }

        internal static void Serialize(RestoreNotificationQueue instance, string Path)
        {
            string directory = System.IO.Path.GetDirectoryName(Path);
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(RestoreNotificationQueue));
            TextWriter textWriter = new StreamWriter(Path);
            xmlSerializer.Serialize(textWriter, instance);
            textWriter.Close();
        }

        internal static RestoreNotificationQueue Deserialize(string Path)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(RestoreNotificationQueue));
            TextReader textReader = new StreamReader(Path);
            RestoreNotificationQueue notificationHistory = (RestoreNotificationQueue)xmlSerializer.Deserialize(textReader);
            textReader.Close();
            return notificationHistory;
        }
    }
}
