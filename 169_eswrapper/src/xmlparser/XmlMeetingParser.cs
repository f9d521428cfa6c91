/*
 * Reads a meeting element into an Exchange MessageType, in the import direction only.
 * GetProperties turns each optional child element into a MAPI extended property, attaches them in
 * one batch, then fills the sender, from, read state and recipient lists from their child
 * elements. Dates in the source XML are parsed with German culture rules and rewritten in a fixed
 * ISO-like pattern. GetXml is not supported and throws.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Globalization;
using eswrapper.ExchangeWebServices;
using System.Collections.Generic;

namespace eswrapper.xmlparser
{
    internal class XmlMeetingParser : XmlParserWithRecurrence
    {
        /// <summary>
        /// The node may be given later through SetNode; until then GetProperties returns
        /// ParserError.NoNode.
        /// </summary>
        public XmlMeetingParser(XmlNode node = null, ExchangeVersionType ver = ExchangeVersionType.Exchange2013)
        {
            SetNode(node);
            m_parserType = ItemTypesEnum.Meeting;

            m_parserTag = "Meeting";
            m_classType = "IPM.Appointment";
            verES = ver;
        }
        public override ParserError GetProperties(ref ExchangeWebServices.ItemType item)
        {
            if (m_node == null)
            {
                return ParserError.NoNode;
            }
            
            // The caller must pass a MessageType, because a different type gives null here and the
            // next line then throws.
            MessageType cal = item as MessageType;

            cal.ItemClass = m_classType;

            // One buffer is reused by every lookup below, and each hit passes its text on straight
            // away.
            string value = "";

            // The properties are collected first and then added together at the call below.
            List<ExtendedPropertyType> extprops = new List<ExtendedPropertyType>();

            if (TryToGetNodeValue(ref value, "Location", m_node))
            {
                extprops.Add(CreateExtendedProperty("00062002-0000-0000-C000-000000000046", 33288, MapiPropertyTypeType.String, value));
            }
            if (TryToGetNodeValue(ref value, "ConferenceType", m_node))
            {
                extprops.Add(CreateExtendedProperty("00062002-0000-0000-C000-000000000046", 33345, MapiPropertyTypeType.Long, value));
            }
            if (TryToGetNodeValue(ref value, "ReminderIsSet", m_node))
            {
                // ReminderIsSet is expected as integer text: "1" gives 1, then True, then "true",
                // and "0" gives "false". Non-numeric text throws FormatException.
                extprops.Add(CreateExtendedProperty("00062008-0000-0000-C000-000000000046", 34051, MapiPropertyTypeType.Boolean, Convert.ToBoolean(Convert.ToInt32(value)).ToString().ToLower()));
            }
            if (TryToGetNodeValue(ref value, "ReminderTime", m_node))
            {
                // Date text is parsed in day.month.year order and rewritten as yyyy-MM-ddTHH:mm:ss
                // followed by a literal Z, without changing the time's kind.
                extprops.Add(CreateExtendedProperty("6ED8DA90-450B-101B-98DA-00AA003F1305", 32797, MapiPropertyTypeType.String, DateTime.Parse(value, new CultureInfo("de-DE", false)).ToString("yyyy-MM-ddTHH:mm:ssZ")));
            }
            if (TryToGetNodeValue(ref value, "StartDate", m_node))
            {
                // StartDate and EndDate use the overload without a property set GUID, which takes
                // only the numeric tag.
                extprops.Add(CreateExtendedProperty(96, MapiPropertyTypeType.SystemTime, DateTime.Parse(value, new CultureInfo("de-DE", false)).ToString("yyyy-MM-ddTHH:mm:ssZ")));
            }
            if (TryToGetNodeValue(ref value, "EndDate", m_node))
            {
                extprops.Add(CreateExtendedProperty(97, MapiPropertyTypeType.SystemTime, DateTime.Parse(value, new CultureInfo("de-DE", false)).ToString("yyyy-MM-ddTHH:mm:ssZ")));
            }
            if (TryToGetNodeValue(ref value, "AppointmentStart", m_node))
            {
                extprops.Add(CreateExtendedProperty("00062002-0000-0000-C000-000000000046", 33293, MapiPropertyTypeType.SystemTime, DateTime.Parse(value, new CultureInfo("de-DE", false)).ToString("yyyy-MM-ddTHH:mm:ssZ")));
            }
            if (TryToGetNodeValue(ref value, "AppointmentEnd", m_node))
            {
                extprops.Add(CreateExtendedProperty("00062002-0000-0000-C000-000000000046", 33294, MapiPropertyTypeType.SystemTime, DateTime.Parse(value, new CultureInfo("de-DE", false)).ToString("yyyy-MM-ddTHH:mm:ssZ")));
            }
            if (TryToGetNodeValue(ref value, "AppointmentState", m_node))
            {
                extprops.Add(CreateExtendedProperty("00062002-0000-0000-C000-000000000046", 33303, MapiPropertyTypeType.Integer, value));
            }
            if (TryToGetNodeValue(ref value, "Class", m_node))
            {
                extprops.Add(CreateExtendedProperty("00062008-0000-0000-C000-000000000046", 34264, MapiPropertyTypeType.String, value));
            }
            if (TryToGetNodeValue(ref value, "AppointmentMessageClass", m_node))
            {
                extprops.Add(CreateExtendedProperty("00062008-0000-0000-C000-000000000046", 36, MapiPropertyTypeType.String, value));
            }
            if (TryToGetNodeValue(ref value, "TaskModeId", m_node))
            {
                extprops.Add(CreateExtendedProperty("00062008-0000-0000-C000-000000000046", 34072, MapiPropertyTypeType.Integer, value));
            }
            if (TryToGetNodeValue(ref value, "MeetingType", m_node))
            {
                extprops.Add(CreateExtendedProperty("6ED8DA90-450B-101B-98DA-00AA003F1305", 38, MapiPropertyTypeType.Integer, value));
            }
            if (TryToGetNodeValue(ref value, "CommonStart", m_node))
            {
                extprops.Add(CreateExtendedProperty("00062008-0000-0000-C000-000000000046", 34070, MapiPropertyTypeType.SystemTime, DateTime.Parse(value, new CultureInfo("de-DE", false)).ToString("yyyy-MM-ddTHH:mm:ssZ")));
            }
            if (TryToGetNodeValue(ref value, "CommonEnd", m_node))
            {
                extprops.Add(CreateExtendedProperty("00062008-0000-0000-C000-000000000046", 34071, MapiPropertyTypeType.SystemTime, DateTime.Parse(value, new CultureInfo("de-DE", false)).ToString("yyyy-MM-ddTHH:mm:ssZ")));
            }
            if (TryToGetNodeValue(ref value, "Where", m_node))
            {
                extprops.Add(CreateExtendedProperty("6ED8DA90-450B-101B-98DA-00AA003F1305", 2, MapiPropertyTypeType.String, value));
            }
            if (TryToGetNodeValue(ref value, "IsAllDayEvent", m_node))
            {
                // Unlike ReminderIsSet, this value is passed through unconverted, so the XML must
                // already hold it in the form the property expects.
                extprops.Add(CreateExtendedProperty("00062002-0000-0000-C000-000000000046", 33301, MapiPropertyTypeType.Boolean, value));
            }

            /* Finish Meeting parsing */

            XmlNode nodeTemp = null;
            // Only tags present in the XML were added, so absent elements leave the item's
            // properties unset.
            AddExtendedPropsToItem(ref item, extprops);

            // Sender and From are set only when their EmailAddress child exists, and each is
            // wrapped in a SingleRecipientType.
            nodeTemp = m_node.SelectSingleNode("Sender/EmailAddress");
            if (nodeTemp != null)
            {
                cal.Sender = new SingleRecipientType();
                cal.Sender.Item = GetEmailAddress(nodeTemp);
            }
            nodeTemp = m_node.SelectSingleNode("From/EmailAddress");
            if (nodeTemp != null)
            {
                cal.From = new SingleRecipientType();
                cal.From.Item = GetEmailAddress(nodeTemp);
            }
            nodeTemp = m_node.SelectSingleNode("IsRead");
            if (nodeTemp != null)
            {
                // Only the exact text "1" means read, and any other text gives false.
                // IsReadSpecified must be set, or the serializer leaves IsRead out.
                cal.IsRead = nodeTemp.InnerText == "1" ? true : false;
                cal.IsReadSpecified = true;
            }

            // Each recipient array is sized to its node count, so an empty list leaves the
            // property untouched rather than setting an empty array.
            XmlNodeList nodes = m_node.SelectNodes("ToRecipients/EmailAddress");
            if (nodes.Count > 0)
            {
                
                cal.ToRecipients = new EmailAddressType[nodes.Count];
                for(int i=0; i<nodes.Count; i++) {
                    cal.ToRecipients[i] = GetEmailAddress(nodes[i]);
                }
            }
            XmlNodeList replyNodes = m_node.SelectNodes("ReplyTo/EmailAddress");
            if (replyNodes.Count > 0)
            {

                cal.ReplyTo = new EmailAddressType[replyNodes.Count];
                for (int i = 0; i < replyNodes.Count; i++)
                {
                    cal.ReplyTo[i] = GetEmailAddress(replyNodes[i]);
                }
            }

            XmlNodeList nodesCC = m_node.SelectNodes("CcRecipients/EmailAddress");
            if (nodesCC.Count > 0)
            {
                cal.CcRecipients = new EmailAddressType[nodesCC.Count];
                for (int i = 0; i < nodesCC.Count; i++)
                {
                    cal.CcRecipients[i] = GetEmailAddress(nodesCC[i]);
                }
            }

            XmlNodeList nodesBCC = m_node.SelectNodes("BccRecipients/EmailAddress");
            if (nodesBCC.Count > 0)
            {
                cal.BccRecipients = new EmailAddressType[nodesBCC.Count];
                for (int i = 0; i < nodesBCC.Count; i++)
                {
                    cal.BccRecipients[i] = GetEmailAddress(nodesBCC[i]);
                }
            }

            // OK is returned once the node was present, whatever subset of elements it held.
            return ParserError.OK;
        }

        /// <summary>
        /// This parser only turns XML into items, so the reverse direction always throws.
        /// </summary>
        public override XmlNode GetXml(ExchangeWebServices.ItemType item)
        {
            throw new Exception("XmlMeetingParser.GetXml() no implementation");
        }
    }
}
