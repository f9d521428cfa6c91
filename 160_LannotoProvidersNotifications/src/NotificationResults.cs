/*
 * Holds a list of notification outcome entries and saves it to, or loads it from, an XML file
 * using XmlSerializer. Serialize creates the target folder if it is missing, then writes the whole
 * object. Deserialize reads such a file back into a new instance. Each entry stores its timestamp
 * as text, and the TimeStamp property converts between that text and a DateTime using one fixed
 * pattern.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace Lannoto.Providers.Notifications
{
    [System.Serializable]
    [XmlRoot("NotificationResults")]
    public class NotificationResults
    {
        /// <summary>
        /// The list starts out empty, so a fresh instance serializes with no Queue elements.
        /// </summary>
        [XmlIgnore]
        private List<XMLNotificationResultsEntry> log = new List<XMLNotificationResultsEntry>();

        /// <summary>
        /// XmlElement on a list writes each entry as its own Queue element, with no wrapping
        /// container element.
        /// </summary>
        [XmlElement("Queue")]
        public List<XMLNotificationResultsEntry> Log
        {
            get { return log; }
            set { log = value; }
        }

        internal static void Serialize(NotificationResults instance, string Path)
        {
            string directory = System.IO.Path.GetDirectoryName(Path);
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(NotificationResults));
            // This StreamWriter constructor overwrites any existing file at Path instead of
            // appending to it.
            TextWriter textWriter = new StreamWriter(Path);
            xmlSerializer.Serialize(textWriter, instance);
            textWriter.Close();
        }

        public static NotificationResults Deserialize(string Path)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(NotificationResults));
            TextReader textReader = new StreamReader(Path);
            NotificationResults notificationHistory = (NotificationResults)xmlSerializer.Deserialize(textReader);
            textReader.Close();
            return notificationHistory;
        }
    }

    [System.Serializable]
    [XmlRoot("NotificationResultsEntry")]
    public class XMLNotificationResultsEntry
    {
        [XmlIgnore]
        private string timeStampAsString = "";

        [XmlIgnore]
        private int result;

        [XmlIgnore]
        private string error = "";

        [XmlIgnore]
        private string recipients = "";

        [XmlElement("Result")]
        public int Result
        {
            get { return result; }
            set { result = value; }
        }

        [XmlElement("TimeStampAsString")]
        public string TimeStampAsString
        {
            get { return timeStampAsString; }
            set { timeStampAsString = value; }
        }

        [XmlElement("Error")]
        public string Error
        {
            get { return error; }
            set { error = value; }
        }

        [XmlElement("Recipients")]
        public string Recipients
        {
            get { return recipients; }
            set { recipients = value; }
        }

        [XmlIgnore]
        public DateTime TimeStamp
        {
            get
            {
                DateTime downloaded = DateTime.MinValue;
                // The time part uses hyphens instead of colons, and a null provider means the
                // current culture is used. An empty or malformed string fails to parse and leaves
                // the result as DateTime.MinValue.
                DateTime.TryParseExact(this.timeStampAsString, "yyyy-MM-dd HH-mm-ss", (IFormatProvider)null, DateTimeStyles.AssumeLocal, out downloaded);
                return downloaded;
            }
            // The pattern drops milliseconds and time zone, so a value read back loses its
            // sub-second part.
            set { timeStampAsString = value.ToString("yyyy-MM-dd HH-mm-ss"); }
        }
    }
}
