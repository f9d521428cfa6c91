/*
 * Converts between a Contact XML element and a ContactItemType in both directions. GetProperties
 * copies the child elements of m_node into an item that the caller supplies. GetXml builds a new
 * element from an item with the shared m_XmlDoc. Both directions use the same DateCulture, so a
 * date written by GetXml parses back in GetProperties. On the way out, AddText drops every null
 * string, so unset values produce no element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using eswrapper.ExchangeWebServices;

namespace eswrapper.xmlparser
{
    /// <summary>
    /// Maps a Contact XML node to a ContactItemType of class IPM.Contact and back: names, company,
    /// job, dates (written and read as de-DE dates, like the appointment parser's), companies and
    /// e-mail addresses. Only elements present in the XML, or values set on the item, are carried.
    /// </summary>
    class XmlContactParser : XmlParser
    {
        /// <summary>
        /// Passing false ignores user overrides of the regional settings, so the German layout
        /// (day, month, year, dot-separated, 24-hour time) is used on every machine. The general
        /// format that ToString writes has no fractions of a second, so those do not survive a
        /// round trip.
        /// </summary>
        private static readonly CultureInfo DateCulture = new CultureInfo("de-DE", false);

        public XmlContactParser(XmlNode node = null, ExchangeVersionType ver = ExchangeVersionType.Exchange2013)
        {
            SetNode(node);
            m_parserType = ItemTypesEnum.Contact;
            m_parserTag = XmlTags.Contact;
            m_classType = "IPM.Contact";
            verES = ver;
        }

        /// <summary>
        /// Requires a ContactItemType, as the factory creates for Contact.
        /// </summary>
        public override ParserError GetProperties(ref ItemType item)
        {
            if (m_node == null)
                return ParserError.NoNode;

            // With any other ItemType the cast yields null and the next line throws
            // NullReferenceException.
            ContactItemType contact = item as ContactItemType;
            contact.ItemClass = m_classType;

            contact.FileAs = TryToGetNodeValue(XmlTags.FileAs, m_node);
            contact.GivenName = TryToGetNodeValue(XmlTags.Firstname, m_node);
            contact.MiddleName = TryToGetNodeValue(XmlTags.MiddleName, m_node);
            contact.Surname = TryToGetNodeValue(XmlTags.LastName, m_node);
            contact.Nickname = TryToGetNodeValue(XmlTags.Nickname, m_node);
            contact.Generation = TryToGetNodeValue(XmlTags.Suffix, m_node);
            contact.CompanyName = TryToGetNodeValue(XmlTags.CompanyName, m_node);
            contact.Department = TryToGetNodeValue(XmlTags.Department, m_node);
            contact.JobTitle = TryToGetNodeValue(XmlTags.JobTitle, m_node);
            contact.Manager = TryToGetNodeValue(XmlTags.Manager, m_node);
            contact.OfficeLocation = TryToGetNodeValue(XmlTags.OfficeLocation, m_node);

            string value = null;
            // The shared variable is read only inside the branch whose own call reported success.
            // Text that is not a valid de-DE date throws FormatException, and the fields already
            // assigned stay on the item.
            if (TryToGetNodeValue(ref value, XmlTags.Birthday, m_node))
            {
                contact.Birthday = DateTime.Parse(value, DateCulture);
                contact.BirthdaySpecified = true;
            }
            if (TryToGetNodeValue(ref value, XmlTags.WeddingAnniversary, m_node))
            {
                contact.WeddingAnniversary = DateTime.Parse(value, DateCulture);
                contact.WeddingAnniversarySpecified = true;
            }

            // The path is relative to m_node, so two Company elements under its Companies child
            // give a two-entry array in document order. With none, Companies is not assigned and
            // keeps whatever the item held.
            XmlNodeList companies = m_node.SelectNodes(XmlTags.Companies + "/" + XmlTags.Company);
            if (companies.Count > 0)
            {
                contact.Companies = new string[companies.Count];
                for (int i = 0; i < companies.Count; ++i)
                    contact.Companies[i] = companies[i].InnerText;
            }

            // Each DictionaryEntry yields one address even when its Key or Value element is
            // absent, with an empty string handed as the third argument for both. The key text is
            // matched to EmailAddressKeyType by name, the same name that GetXml writes with
            // ToString.
            XmlNodeList entries = m_node.SelectNodes(XmlTags.EmailAddresses + "/" + XmlTags.DictionaryEntry);
            if (entries.Count > 0)
            {
                var list = new List<EmailAddressDictionaryEntryType>(entries.Count);
                foreach (XmlNode entry in entries)
                {
                    list.Add(new EmailAddressDictionaryEntryType
                    {
                        Key = GetEnumByName<EmailAddressKeyType>(GetNodeValueIfExist(XmlTags.Key, entry, "")),
                        Value = GetNodeValueIfExist(XmlTags.Value, entry, "")
                    });
                }
                contact.EmailAddresses = list.ToArray();
            }

            return ParserError.OK;
        }

        public override XmlNode GetXml(ItemType item)
        {
            ContactItemType contact = item as ContactItemType;
            // The element is created but not attached; the caller places it.
            XmlNode root = m_XmlDoc.CreateElement(m_parserTag);

            AddText(root, XmlTags.FileAs, contact.FileAs);
            AddText(root, XmlTags.Firstname, contact.GivenName);
            AddText(root, XmlTags.MiddleName, contact.MiddleName);
            AddText(root, XmlTags.LastName, contact.Surname);
            AddText(root, XmlTags.Nickname, contact.Nickname);
            AddText(root, XmlTags.Suffix, contact.Generation);
            AddText(root, XmlTags.CompanyName, contact.CompanyName);
            AddText(root, XmlTags.Department, contact.Department);
            AddText(root, XmlTags.JobTitle, contact.JobTitle);
            AddText(root, XmlTags.Manager, contact.Manager);
            AddText(root, XmlTags.OfficeLocation, contact.OfficeLocation);
            // Only flagged dates are written, since an unset DateTime still holds a default value
            // that would otherwise be emitted.
            if (contact.BirthdaySpecified)
                AddText(root, XmlTags.Birthday, contact.Birthday.ToString(DateCulture));
            if (contact.WeddingAnniversarySpecified)
                AddText(root, XmlTags.WeddingAnniversary, contact.WeddingAnniversary.ToString(DateCulture));

            // The Companies wrapper appears only for a non-empty array. Null entries get no
            // Company element, so reading the XML back yields a shorter array.
            if (contact.Companies != null && contact.Companies.Length > 0)
            {
                XmlNode companies = root.AppendChild(m_XmlDoc.CreateElement(XmlTags.Companies));
                foreach (string company in contact.Companies)
                    AddText(companies, XmlTags.Company, company);
            }

            if (contact.EmailAddresses != null && contact.EmailAddresses.Length > 0)
            {
                XmlNode addresses = root.AppendChild(m_XmlDoc.CreateElement(XmlTags.EmailAddresses));
                foreach (EmailAddressDictionaryEntryType entry in contact.EmailAddresses)
                {
                    XmlNode node = addresses.AppendChild(m_XmlDoc.CreateElement(XmlTags.DictionaryEntry));
                    AddText(node, XmlTags.Key, entry.Key.ToString());
                    AddText(node, XmlTags.Value, entry.Value);
                }
            }

            return root;
        }

        private void AddText(XmlNode parent, string tag, string value)
        {
            // Null means unset here, while an empty string still creates an empty element.
            if (value == null)
                return;
            // AppendChild returns the new child, so InnerText is set on that element and the value
            // is stored as text, not parsed as markup.
            parent.AppendChild(m_XmlDoc.CreateElement(tag)).InnerText = value;
        }
    }
}
