/*
 * Picks the parser for an item type and passes it the Exchange version and the child element of
 * parentNode with the matching name, found by SelectSingleNode.
 */
using eswrapper.ExchangeWebServices;
using System.Xml;

namespace eswrapper.xmlparser
{
    class XmlParserFactory
    {
        /// <summary>
        /// A missing child gives a null node, which the parsers accept, but parentNode itself must
        /// not be null. Note items use the email parser, and Item reads CommonProps. Any id not
        /// listed returns null.
        /// </summary>
        public static XmlParser CreateXmlParser(ItemTypesEnum id, XmlNode parentNode, ExchangeVersionType version)
        {
            XmlParser parser = null;
            switch (id) {
                case ItemTypesEnum.Appointment:
                    return new XmlAppointmentParser(parentNode.SelectSingleNode("Appointment"),version);
                case ItemTypesEnum.Contact:
                    return new XmlContactParser(parentNode.SelectSingleNode("Contact"),version);
                case ItemTypesEnum.Note:
                    return new XmlEmailParser(parentNode.SelectSingleNode("Note"), version);
                case ItemTypesEnum.Item:
                    return new XmlItemParser(parentNode.SelectSingleNode("CommonProps"), version);
                case ItemTypesEnum.Task:
                    return new XmlTaskParser(parentNode.SelectSingleNode("Task"), version);
                case ItemTypesEnum.Activity:
                    return new XmlJournalParser(parentNode.SelectSingleNode("Activity"), version);
                case ItemTypesEnum.StickyNote:
                    return new XmlStickyNoteParser(parentNode.SelectSingleNode("StickyNote"), version);
                case ItemTypesEnum.Meeting:
                    return new XmlMeetingParser(parentNode.SelectSingleNode("Meeting"), version);
                case ItemTypesEnum.Post:
                    return new XmlPostParser(parentNode.SelectSingleNode("Post"), version); 
            }
            return parser;
        }
    }
}
