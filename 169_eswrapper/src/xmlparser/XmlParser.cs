/*
 * Adds item creation and the shared conversion helpers to the XML parsers. GetItem asks
 * FactoryItemType for an empty item of the parser's type and passes it to the subclass's
 * GetProperties. The helpers build extended properties, merge them into an item, and convert email
 * addresses between XML and EmailAddressType in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using System.Diagnostics;

using eswrapper.ExchangeWebServices;


namespace eswrapper.xmlparser
{
    internal abstract class XmlParser : BaseXmlParser, iXmlParser
    {
        public virtual ItemType GetItem()
        {
            ItemType itemData = FactoryItemType.CreateItemType(m_parserType);

            // A failed fill is only traced. The item is still returned, possibly null or partly
            // filled, so callers must check it themselves.
            if ((itemData==null) || (GetProperties(ref itemData)!=ParserError.OK))
                Trace.WriteLine("[ESW] Can`t get specify properties. Item is null or no node in XML");

            return itemData;
        }

        /// <summary>
        /// Stores the tag as a decimal string, so tag 4224 becomes "4224". Values below 0 or above
        /// 0x8000 give null instead of a property.
        /// </summary>
        protected ExtendedPropertyType CreateExtendedProperty(int tag, MapiPropertyTypeType type, object value)
        {
            try
            {
                if ((tag<0)||(tag>0x8000))
                    return null;

                PathToExtendedFieldType pathExtField = new PathToExtendedFieldType();
                pathExtField.PropertyTag = Convert.ToString(tag);
                pathExtField.PropertyType = type;

                ExtendedPropertyType extField = new ExtendedPropertyType();
                extField.ExtendedFieldURI = pathExtField;
                extField.Item = value;

                return extField;
            }
            catch(Exception ex)
            {
                Trace.WriteLine("[ERROR] ESMailboxManager.CreateExtendedProperty() {(0)}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// IDs outside 0 to 0xffff give null. PropertyIdSpecified must be true, or the XML
        /// serializer omits PropertyId.
        /// </summary>
        protected ExtendedPropertyType CreateExtendedProperty(string guid, int ID, MapiPropertyTypeType type, object value)
        {
            try
            {
                if ((ID<0)||(ID>0xffff))
                    return null;

                PathToExtendedFieldType pathExtField = new PathToExtendedFieldType();
                pathExtField.PropertySetId = guid;
                pathExtField.PropertyId = ID;
                pathExtField.PropertyIdSpecified = true;
                pathExtField.PropertyType = type;

                ExtendedPropertyType extField = new ExtendedPropertyType();
                extField.ExtendedFieldURI = pathExtField;
                extField.Item = value;

                return extField;
            }
            catch(Exception ex)
            {
                Trace.WriteLine("[ERROR] ESMailboxManager.CreateExtendedProperty() {(0)}", ex.Message);
                return null;
            }
        }

        protected void AddExtendedPropsToItem(ref ExchangeWebServices.ItemType item, ExtendedPropertyType[] listExtProps)
        {
            if (listExtProps == null)
                return;

            List<ExtendedPropertyType> list = new List<ExtendedPropertyType>();
            list.AddRange(listExtProps);

            AddExtendedPropsToItem(ref item, list);
        }

        /// <summary>
        /// Extends the list passed in, in place: new properties come first, then the item's
        /// existing ones. ExtendedProperty is replaced only when the merged list is non-empty, so a
        /// call with nothing to add leaves a null array null.
        /// </summary>
        protected void AddExtendedPropsToItem(ref ExchangeWebServices.ItemType item, List<ExtendedPropertyType> listExtProps)
        {
            ExtendedPropertyType[] tmp = item.ExtendedProperty;
            if (tmp != null)
                foreach (ExtendedPropertyType prop in tmp)
                    listExtProps.Add(prop);

            if (listExtProps.Count > 0)
                item.ExtendedProperty = listExtProps.ToArray();
        }

        protected EmailAddressType GetEmailAddress(XmlNode node)
        { 
            if (node==null)
                return null;

            EmailAddressType email = new EmailAddressType();

            email.Name = GetNodeValueIfExist("Name", node);

            string strValue = GetNodeValueIfExist("Address", node);
            // Falls back to the name when Address is missing or empty. If both are empty, the
            // method returns null rather than an empty address.
            email.EmailAddress = (string.IsNullOrEmpty(strValue)) ? email.Name : strValue;

            return (string.IsNullOrEmpty(email.EmailAddress)) ? null : email;
        }

        /// <summary>
        /// Writes Address before Name. A null address returns null instead of an element.
        /// </summary>
        protected XmlNode GetEmailAdressXml(EmailAddressType email)
        {
            if (email == null)
                return null;

            XmlNode node = m_XmlDoc.CreateElement("EmailAddress");

            XmlNode addr = node.AppendChild(m_XmlDoc.CreateElement("Address"));
            addr.InnerText = email.EmailAddress;

            XmlNode name = node.AppendChild(m_XmlDoc.CreateElement("Name"));
            name.InnerText = email.Name;

            return node;
        }

        public abstract ParserError GetProperties(ref ItemType item);
    }
}
