/*
 * Serializes an Exchange item to an XML string. CreateXml stores the mailbox in a static field
 * shared by the parsers, starts a fresh document with a UTF-8 declaration, appends the node built
 * by an XmlItemParser and returns the document's outer XML.
 */
using System;
using System.Diagnostics;
using System.Xml;
using eswrapper.ExchangeWebServices;
namespace eswrapper.xmlparser
{
    internal class XmlCreator : BaseXmlParser
    {
        // Main function to create xml
        public string CreateXml(ItemType item, ESMailboxManager mailbox)
        {
            try
            {
                // The mailbox is static on BaseXmlParser, so it must be set before the parser
                // runs, and it replaces the value any earlier call left there.
                BaseXmlParser.m_MailBox = mailbox;

                m_XmlDoc = new XmlDocument();
                XmlItemParser parser = new XmlItemParser(null, ExchangeVersionType.Exchange2013);

                XmlNode header = m_XmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);

                m_XmlDoc.AppendChild(header);

                m_XmlDoc.AppendChild(parser.GetXml(item));

                return m_XmlDoc.OuterXml;
            } catch(Exception ex) {
                Trace.WriteLine(ex.Message);
                // Any failure is rethrown as EswException with the original exception as the inner
                // exception.
                throw new EswException(ex.Message, ex);
            }
        }

        public override XmlNode GetXml(ItemType item)
        {
            return null;
        }
    }
}
