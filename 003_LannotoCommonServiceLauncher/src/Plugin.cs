/*
 * Describes one plugin entry in Settings.xml. Enabled and Isolated are XML attributes that default
 * to false when omitted, while Path and Class are child elements.
 */
using System;

namespace Lannoto.Common.ServiceLauncher
{
    [Serializable]
    public class Plugin
    {
        [System.Xml.Serialization.XmlAttribute]
        public bool Enabled { get; set; }
        public string Path { get; set; }
        public string Class { get; set; }
        [System.Xml.Serialization.XmlAttribute]
        public bool Isolated { get; set; }
    }
}
