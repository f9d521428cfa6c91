/*
 * Converts a journal activity between its XML Activity element and a MessageType whose class is
 * IPM.Activity. The activity fields are stored as extended properties keyed by a property set GUID
 * and an id. GetProperties collects them in a list and merges them into the item with
 * AddExtendedPropsToItem, while From and To recipients go into the regular message fields. GetXml
 * reads entry type, start, duration, an IconIdx property and companies back by id through
 * ESWUtils.GetExtendedPropertyByID, but it writes no recipients.
 */
#define TRACE
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using System.Globalization;
using eswrapper.ExchangeWebServices;
namespace eswrapper.xmlparser
{
    class XmlJournalParser : XmlParser
    {
        #region Constructors
        public XmlJournalParser(XmlNode node = null,
                                ExchangeVersionType ver = ExchangeVersionType.Exchange2013)
        {
            SetNode(node);
            // The parser type is Note, so GetItem creates a message item that GetProperties then
            // marks with the Activity class.
            m_parserType=ItemTypesEnum.Note;
            m_parserTag="Activity";
            m_classType="IPM.Activity";
            verES = ver;
        }
        #endregion

        #region Methods
        public override ParserError GetProperties(ref ItemType item)
        {
            if (m_node==null)
                return ParserError.NoNode;

            MessageType journal=item as MessageType;
            string strValue=null;
            // Keeps DateTime's default value when there is no DateTimeStart element; in that case
            // the end time below is computed from that default.
            DateTime date=new DateTime();
            List<ExtendedPropertyType> listExtProps = new List<ExtendedPropertyType>();

            journal.ItemClass=m_classType;

            if (TryToGetNodeValue(ref strValue, "EntryType", m_node))
            {//two props for entry type (iOS and WM)
                listExtProps.Add(CreateExtendedProperty("0006200A-0000-0000-C000-000000000046", 0x8700, MapiPropertyTypeType.String, strValue));
                listExtProps.Add(CreateExtendedProperty("0006200A-0000-0000-C000-000000000046", 0x8712, MapiPropertyTypeType.String, strValue));
            }

            if (TryToGetNodeValue(ref strValue, "DateTimeStart", m_node))
            {
                //Task start time (iOS and WM)
                date = DateTime.Parse(strValue, new CultureInfo("de-DE", false));
                // The start text is parsed with German culture rules, so the day comes before the
                // month and dots separate them. It is then written as a SystemTime string in the
                // pattern yyyy-MM-ddTHH:mm:ssZ with no time-zone conversion, and an unparseable
                // value throws out of GetProperties.
                listExtProps.Add(CreateExtendedProperty("0006200A-0000-0000-C000-000000000046", 0x8706, MapiPropertyTypeType.SystemTime, date.ToString("yyyy-MM-ddTHH:mm:ssZ")));
            }

            // The duration is stored as given, and the end time is the start plus that many
            // minutes, so a start at 10:00 with Duration 90 ends at 11:30. Non-numeric text makes
            // Convert.ToInt32 throw.
            if (TryToGetNodeValue(ref strValue, "Duration", m_node))
            {
                //duration in min (iOS and WM)
                listExtProps.Add(CreateExtendedProperty("0006200A-0000-0000-C000-000000000046", 0x8707, MapiPropertyTypeType.Integer, strValue));
                //activity end
                listExtProps.Add(CreateExtendedProperty("0006200A-0000-0000-C000-000000000046", 0x8708, MapiPropertyTypeType.SystemTime, date.AddMinutes(Convert.ToInt32(strValue)).ToString("yyyy-MM-ddTHH:mm:ssZ")));
            }

            XmlNodeList nodeList = m_node.SelectNodes("Companies/Company");
            // Company texts are kept in document order as a single string-array value.
            if ((nodeList != null) && (nodeList.Count > 0))
            {
                NonEmptyArrayOfPropertyValuesType attArray = new NonEmptyArrayOfPropertyValuesType();

                attArray.Items = new string[nodeList.Count];
                attArray.Items[0] = nodeList[0].InnerText;

                for (int i = 1; i < nodeList.Count; ++i)
                    attArray.Items[i] = nodeList[i].InnerText;

                listExtProps.Add(CreateExtendedProperty("00062008-0000-0000-C000-000000000046", 0x8539, MapiPropertyTypeType.StringArray, attArray));
            }

            XmlNode node=null;

            node = m_node.SelectSingleNode("From/EmailAddress");
            if (node != null)
            {
                EmailAddressType addr=GetEmailAddress(node);

                if (addr != null)
                {
                    journal.From=new SingleRecipientType();
                    journal.From.Item=addr;
                }
            }

            // Only From and ToRecipients are read for activities; entries with neither name nor
            // address become null slots.
            nodeList=m_node.SelectNodes("ToRecipients/EmailAddress");
            if (nodeList.Count>0)
            {
                journal.ToRecipients=new EmailAddressType[nodeList.Count];
                
                for (int i=0; i<nodeList.Count; ++i)
                {
                    journal.ToRecipients[i]=GetEmailAddress(nodeList[i]);
                }
            }

            // The new properties go ahead of any the item already has.
            AddExtendedPropsToItem(ref item, listExtProps);

            return ParserError.OK;
        }

        /// <summary>
        /// Properties are matched by id only, not by property set. Each value is cast straight to
        /// string, except 0x8539, which must hold the companies array in the form GetProperties
        /// writes it.
        /// </summary>
        public override XmlNode GetXml(ItemType item)
        {
            XmlNode root = m_XmlDoc.CreateElement("Activity");

            ExtendedPropertyType prop = null;

            prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x8700);
            if (prop != null)
            {
                XmlNode entryNode = root.AppendChild(m_XmlDoc.CreateElement("EntryType"));
                entryNode.InnerText = (string)prop.Item;
            }

            prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x8706);
            if (prop != null)
            {
                XmlNode startNode = root.AppendChild(m_XmlDoc.CreateElement("DateTimeStart"));
                startNode.InnerText = (string)prop.Item;
            }

            prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x8707);
            if (prop != null)
            {
                XmlNode durationNode = root.AppendChild(m_XmlDoc.CreateElement("Duration"));
                durationNode.InnerText = (string)prop.Item;
            }

            // IconIdx has no counterpart in GetProperties, so it appears only when the item
            // already carries property 0x1080.
            prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x1080);
            if (prop != null)
            {
                XmlNode iconNode = root.AppendChild(m_XmlDoc.CreateElement("IconIdx"));
                iconNode.InnerText = (string)prop.Item;
            }

            prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x8539);

            if (prop != null)
            {
                XmlNode companies = root.AppendChild(m_XmlDoc.CreateElement("Companies"));

                foreach (var company in ((NonEmptyArrayOfPropertyValuesType)prop.Item).Items)
                {
                    XmlNode node = companies.AppendChild(m_XmlDoc.CreateElement("Company"));
                    node.InnerText = company;
                }
            }

            return root;
        }
        #endregion
    }
}
