using System.Collections.Generic;
using System.Xml;

namespace Lannoto.Providers.HyperV.HyperVConfigParser
{
    /// <summary>
    /// Reads and writes one Hyper-V virtual machine configuration XML file. Reads take XPath
    /// expressions; writes and GetNodeValue take a dotted path of element names below the root
    /// element (for example "properties.name"). Nothing reaches disk until Save.
    /// </summary>
    public class ParseXml
    {
        private readonly string _filePath;
        private XmlDocument _document;

        public ParseXml(string filePath)
        {
            _filePath = filePath;
        }

        /// <summary>
        /// Loads the file and returns the number of elements it holds; zero when the file cannot
        /// be read or parsed.
        /// </summary>
        public int Load()
        {
            try
            {
                var document = new XmlDocument();
                document.Load(_filePath);
                _document = document;
                return document.GetElementsByTagName("*").Count;
            }
            catch (XmlException)
            {
                return 0;
            }
            catch (System.IO.IOException)
            {
                return 0;
            }
        }

        /// <summary>
        /// The text of the first node matching the XPath expression, or an empty string when none
        /// matches.
        /// </summary>
        public string GetSingleNodeValue_byXpath(string xpath)
        {
            XmlNode node = _document.SelectSingleNode(xpath);
            return node == null ? string.Empty : node.InnerText;
        }

        /// <summary>
        /// The text of every node matching the XPath expression, in document order.
        /// </summary>
        public List<string> GetNodeValueList_byXpath(string xpath)
        {
            var values = new List<string>();
            XmlNodeList nodes = _document.SelectNodes(xpath);
            if (nodes != null)
            {
                foreach (XmlNode node in nodes)
                {
                    values.Add(node.InnerText);
                }
            }

            return values;
        }

        /// <summary>
        /// The text of the element at the dotted path, or an empty string when it does not exist.
        /// </summary>
        public string GetNodeValue(string dottedPath)
        {
            XmlElement element = FindElement(dottedPath, false);
            return element == null ? string.Empty : element.InnerText;
        }

        /// <summary>
        /// Sets the text of the element at the dotted path, creating missing elements on the way.
        /// </summary>
        public void SetNodeValue(string dottedPath, string value)
        {
            FindElement(dottedPath, true).InnerText = value ?? string.Empty;
        }

        public void Save()
        {
            _document.Save(_filePath);
        }

        private XmlElement FindElement(string dottedPath, bool create)
        {
            XmlElement current = _document.DocumentElement;
            foreach (string name in dottedPath.Split('.'))
            {
                XmlElement child = current[name];
                if (child == null)
                {
                    if (!create)
                    {
                        return null;
                    }

                    child = _document.CreateElement(name);
                    current.AppendChild(child);
                }

                current = child;
            }

            return current;
        }
    }
}
