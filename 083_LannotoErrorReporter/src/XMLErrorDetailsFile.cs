/*
 * Holds a user's error report (a timestamp, a name, an email and free-text details) and moves it
 * to and from an XML file. The file's root element is ErrorDetails, with one child element per
 * property.
 */
using System;

using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace Lannoto.ErrorReporter
{
    [Serializable]
    [XmlRoot("ErrorDetails")]
    public class XMLErrorDetailsFile
    {

        #region Fields
        /// <summary>
        /// Timestamp defaults to the local time at construction; deserializing overwrites it only
        /// when the XML carries a Timestamp element.
        /// </summary>
        [XmlIgnore]
        private DateTime timestamp = DateTime.Now;
        [XmlIgnore]
        private String name = "";
        [XmlIgnore]
        private String email = "";
        [XmlIgnore]
        private String details = "";
        #endregion

        #region Properies
        [XmlElement("Timestamp")]
        public DateTime Timestamp
        {
            get { return timestamp; }
            set { timestamp = value; }
        }

        [XmlElement("Name")]
        public String Name
        {
            get { return name; }
            set { name = value; }
        }

        [XmlElement("Email")]
        public String Email
        {
            get { return email; }
            set { email = value; }
        }

        [XmlElement("Details")]
        public String Details
        {
            get { return details; }
            set { details = value; }
        }
        #endregion

        public static void Serialize(XMLErrorDetailsFile instance, String Path)
        {
            // Write the created XML to a file
            XmlSerializer serializer = new XmlSerializer(typeof(XMLErrorDetailsFile));
            // StreamWriter creates the file or overwrites an existing one, writing UTF-8.
            TextWriter writer = new StreamWriter(Path);
            serializer.Serialize(writer, instance);
            writer.Close();
        }

        public static XMLErrorDetailsFile Deserialize(String Path)
        {
            XMLErrorDetailsFile Instance;
            // Read the generated XML
            XmlSerializer serializer = new XmlSerializer(typeof(XMLErrorDetailsFile));
            TextReader reader = new StreamReader(Path);
            XmlReaderSettings settings = new XmlReaderSettings();
            // DTDs are skipped and no resolver is set, so a DOCTYPE in the file is not processed
            // and no external entity or schema is fetched while reading.
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;
            XmlReader xmlReader = XmlReader.Create(reader, settings);
            Instance = (XMLErrorDetailsFile)serializer.Deserialize(xmlReader);
            xmlReader.Close();
            reader.Close();
            return Instance;
        }
    }
}
