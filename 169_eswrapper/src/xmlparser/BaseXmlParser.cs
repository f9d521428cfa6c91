/*
 * Abstract base for the parsers that translate between XML nodes and Exchange Web Services item
 * objects. Each parser reads from its own current node, set through SetNode. The XmlDocument and
 * mailbox manager are static, so every parser instance shares them, and GetXml in subclasses
 * creates its elements from that shared document. The protected helpers read optional child values
 * by XPath and map type names to enums.
 */
using System;
using System.Xml;
using System.Diagnostics;

using eswrapper.ExchangeWebServices;

namespace eswrapper.xmlparser
{
    internal abstract class BaseXmlParser
    {
        protected XmlNode           m_node          { get; set; }  //current node containing xml-data
        /// <summary>
        /// Because this is static, calling ClearXmlParser on any parser empties the document for
        /// all of them.
        /// </summary>
        protected static XmlDocument m_XmlDoc;      //Main document of Mailbox, shared by the parsers that build one XML
        protected ItemTypesEnum     m_parserType    { get; set; }
        protected string            m_parserTag     { get; set; }
        protected string            m_classType     { get; set; }
        protected static ESMailboxManager                   m_MailBox   = null;
        protected ExchangeVersionType   verES       = ExchangeVersionType.Exchange2013;
        #region Methods
        public abstract XmlNode GetXml(ItemType item);

        public void ClearXmlParser()
        {
            // Does nothing until some code assigns m_XmlDoc; after that it resets the document to
            // a single empty Root element.
            if (m_XmlDoc!=null)
                m_XmlDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
                                 "<Root/>");
        }

        public void SetNode(XmlNode node)
        {
            m_node = node;
        }

        /// <summary>
        /// Leaves oValue as it was when the path finds nothing, so a caller that reuses one
        /// variable keeps the previous value.
        /// </summary>
        protected bool TryToGetNodeValue(ref string oValue, string xmlPath, XmlNode node)
        {
            XmlNode tmp = node.SelectSingleNode(xmlPath);

            if (tmp==null)
                return false;

            oValue = tmp.InnerText;
            return true;
        }

        protected string TryToGetNodeValue(string xmlPath, XmlNode node)
        {
            XmlNode tmp = node.SelectSingleNode(xmlPath);

            if (tmp==null)
                return null;

            return tmp.InnerText;
        }

        /// <summary>
        /// A null path or a missing node both give strDef; an empty element gives an empty string,
        /// not strDef.
        /// </summary>
        protected string GetNodeValueIfExist(string xmlPath, XmlNode node, string strDef=null)
        {
            if (xmlPath==null)
                return strDef;

            XmlNode tmp = node.SelectSingleNode(xmlPath);

            if (tmp==null)
                return strDef;

            return tmp.InnerText;
        }

        protected ItemTypesEnum GetItemType(XmlNode node)
        {
            if (node==null)
                return ItemTypesEnum.None;

            string strValue = node.InnerText;

            // Matches the node text exactly and case-sensitively; any other value, including a
            // different casing, maps to None.
            switch (strValue)
            {
                case "Note":
                    return ItemTypesEnum.Note;
                case "Task":
                    return ItemTypesEnum.Task;
                case "Appointment":
                    return ItemTypesEnum.Appointment;
                case "Contact":
                    return ItemTypesEnum.Contact;
                case "File":
                    return ItemTypesEnum.File;
                case "Item":
                    return ItemTypesEnum.Item;
                case "Activity":
                    return ItemTypesEnum.Activity;
                case "StickyNote":
                    return ItemTypesEnum.StickyNote;
                case "Meeting":
                    return ItemTypesEnum.Meeting;
                case "Post":
                    return ItemTypesEnum.Post;
            }

            return ItemTypesEnum.None;
        }

        protected string GetTypeOfItem(ExchangeWebServices.ItemType item)
        {
            string strClass=item.ItemClass;

            if (string.IsNullOrEmpty(strClass))
                return null;

            // Drops the first four characters, so IPM.Note gives Note. A class shorter than four
            // characters makes Substring throw.
            return strClass.Substring(4);
        }

        protected T GetEnumByName<T>(string strValue)
        {
            foreach (var name in Enum.GetNames(typeof(T)))
            {
                if(strValue==name)
                    return (T)Enum.Parse(typeof(T), name);
            }
            
            return (T)Enum.ToObject(typeof(T), 0);
        }
        #endregion
    }
}
