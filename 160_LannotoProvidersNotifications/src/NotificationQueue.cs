/*
 * Saves a list of operation notifications to an XML file and reads it back later. Serialize writes
 * a whole instance and replaces any file already at the path. Deserialize rebuilds an instance
 * from that file. The two methods share only the path and the XML layout set by the attributes.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Lannoto.Contracts.Data.Notifications;

namespace Lannoto.Providers.Notifications
{
    [System.Serializable]
    [XmlRoot("NotificationQueue")]
    public class NotificationQueue
    {
        [XmlIgnore]
        private List<OperationNotification> queue = new List<OperationNotification>();

        /// <summary>
        /// Because XmlElement is placed on a list, each notification is written as its own Queue
        /// element directly under the root, with no wrapping element. A new instance starts with an
        /// empty list rather than null.
        /// </summary>
        [XmlElement("Queue")]
        public List<OperationNotification> Queue
        {
            get { return queue; }
            set { queue = value; }
        }

        internal static void Serialize(NotificationQueue instance, string Path)
        {
            string directory = System.IO.Path.GetDirectoryName(Path);
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(NotificationQueue));
            TextWriter textWriter = new StreamWriter(Path);
            xmlSerializer.Serialize(textWriter, instance);
            textWriter.Close();
        }

        internal static NotificationQueue Deserialize(string Path)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(NotificationQueue));
            TextReader textReader = new StreamReader(Path);
            NotificationQueue notificationHistory = (NotificationQueue)xmlSerializer.Deserialize(textReader);
            textReader.Close();
            return notificationHistory;
        }
    }
}
