/*
 * Converts Exchange Web Services item objects to and from an XML layout in which each Item element
 * holds an ItemType name, a CommonProps block, type-specific properties and an ExtendedProps list.
 * XmlItemParser reads this layout in steps. A parser from XmlParserFactory first builds the typed
 * item. The item class and server version may then replace it with a plain ItemType. Finally,
 * common fields and extended properties are laid over it, with dates, the RTF body and the sender
 * carried as numeric-tag extended properties. XmlAttachmentParser handles the nested Attachments
 * list and parses item attachments recursively through a new XmlItemParser. Writing uses the same
 * element names and de-DE date formatting, and fetches attachment content through a mailbox
 * manager held in a static field that the string-based constructor sets.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using eswrapper.ExchangeWebServices;
using System.Globalization;
using eswrapper.LZFU;

namespace eswrapper.xmlparser
{
    /// <summary>
    /// Reads and writes the top-level Item element; type-specific fields are delegated to a parser
    /// from XmlParserFactory, while this class handles CommonProps and ExtendedProps.
    /// </summary>
    class XmlItemParser : XmlParser
    {
        /// <summary>
        /// Создает верстку xml в соответствии с method-shape
        /// </summary>
        /// <param name="xmlData">file of envelope response or xml string</param>
        /// <param name="esm">Instance of mailbox manager (need for attachments)</param>
        public XmlItemParser(string xmlData, ESMailboxManager esm = null, ExchangeVersionType ver = ExchangeVersionType.Exchange2013)
        {
            // Any failure while loading, including an empty xmlData where indexing the first
            // character throws, is rethrown as EswBadXMLException with the original exception kept
            // as inner exception.
            try
            {
                m_XmlDoc = new XmlDocument();
                // With a null resolver the document does not fetch external DTDs or entities while
                // it loads.
                m_XmlDoc.XmlResolver = null;
                // Only a leading '<' marks inline XML text; anything else, including XML text with
                // leading whitespace, is handed to Load as a file path or URI.
                if (xmlData[0] == '<')
                    m_XmlDoc.LoadXml(xmlData);
                else
                    m_XmlDoc.Load(xmlData);
                // The XPath //Item selects the first Item element in document order, so nested
                // Item elements further down are reached only through their own parsers.
                SetNode(m_XmlDoc.SelectSingleNode("//Item"));
                m_parserType = ItemTypesEnum.Item; m_parserTag = "Item";
                // m_MailBox is shared through BaseXmlParser, so this assignment replaces the
                // mailbox for every parser, and omitting esm sets it to null.
                BaseXmlParser.m_MailBox = esm;
                verES = ver;
            }
            catch (Exception e)
            {
                throw new EswBadXMLException(e.Message, e);
            }
        }

        /// <summary>
        /// create parser for specific <Item> xml node
        /// </summary>
        /// <param name="node">Node <Item> in xml</param>
        /// <param name="ver">Version of server</param>
        public XmlItemParser(XmlNode node = null, ExchangeVersionType ver = ExchangeVersionType.Exchange2013)
        {
            // This overload builds no XmlDocument of its own and leaves the shared mailbox as it
            // was; the nested-item and attachment paths use it.
            SetNode(node);
            m_parserType = ItemTypesEnum.Item; m_parserTag = "Item";
            verES = ver;
        }

        /// <summary>
        /// Returns GUID string of mailbox with this mail
        /// </summary>
        /// <returns>Mailbox guid</returns>
        public string GetMailboxGUID()
        {
            // Read directly under the Item node rather than under CommonProps, as is ItemPath.
            return TryToGetNodeValue("MailboxGUID", m_node);
        }

        /// <summary>
        /// Returns path to the mail (/mailbox_guid/folder_guid/path_to_mail/hash_of_mail.eml)
        /// </summary>
        /// <returns>Item path string</returns>
        public string GetItemPath()
        {
            return TryToGetNodeValue("ItemPath", m_node);
        }

        /// <summary>
        /// Replaces the typed item produced by the concrete parser with a plain ItemType for
        /// certain item classes; an empty or null class leaves it unchanged.
        /// </summary>
        private void GetItemTypeOfItem(ref ItemType item, string strItemClass)
        {
            if (String.IsNullOrEmpty(strItemClass))
                return;
            // IPM.Document, IPM.Activity and IPM.StickyNote are downgraded on any version, while
            // IPM.Schedule and REPORT are downgraded only when verES equals Exchange2007 exactly,
            // so Exchange2007_SP1 and later keep the typed object.
            if (strItemClass.Contains("IPM.Document") || strItemClass.Contains("IPM.Activity")||
                strItemClass.Contains("IPM.StickyNote") ||
                (strItemClass.Contains("IPM.Schedule") && (int)verES == (int)ExchangeVersionType.Exchange2007)||
                (strItemClass.Contains("REPORT") && (int)verES == (int)ExchangeVersionType.Exchange2007))
            {
                // The item is read as a MessageType, and that overload of GetExtProperties copies
                // its extended properties, sender and ItemClass onto the new ItemType; every other
                // typed field is dropped.
                MessageType temp = item as MessageType;
                item = new ItemType();
                GetExtProperties(ref item, temp);
            }
            // IPM.Post is downgraded only for Exchange2007; this overload does not copy ItemClass,
            // so GetItem sets it afterwards from ItemClassType.
            if (strItemClass.Contains("IPM.Post") && (int)verES == (int)ExchangeVersionType.Exchange2007)  
            {
                PostItemType post = item as PostItemType;
                item = new ItemType();
                GetExtProperties(ref item, post);
            }
        }


        /// <summary>
        /// Returns specific of ItemType object
        /// </summary>
        public override ItemType GetItem()
        {
            ItemType res = null;
            // The ItemType child names the item kind; it is kept in m_itemType and picks the
            // concrete parser, which reads the same Item node.
            m_itemType = GetItemType(m_node.SelectSingleNode("ItemType"));
            XmlParser p = XmlParserFactory.CreateXmlParser(m_itemType, m_node, verES);
            if (p == null)
                throw new EswException("Can`t create xml parser for item");
            res = p.GetItem();
            string itemClass = TryToGetNodeValue("ItemClassType", m_node);
            // The downgrade must happen before GetProperties and GetExtProperties, otherwise the
            // common and extended properties would be set on the typed object that is then
            // discarded.
            GetItemTypeOfItem(ref res, itemClass);
            // fill common properties
            GetProperties(ref res);
            // Properties from ExtendedProps are added in a separate AddExtendedPropsToItem call
            // after those that GetProperties produced.
            GetExtProperties(ref res);
                // Classes containing Schedule keep the ItemClass already set by the concrete
                // parser or the downgrade; any other non-empty ItemClassType text overwrites it.
                if (!String.IsNullOrEmpty(itemClass) && !itemClass.Contains("Schedule"))
                    res.ItemClass = itemClass;
            return res;
        }

        /// <summary>
        /// Return array of attachments for message
        /// </summary>
        /// <returns></returns>
        public AttachmentType[] GetAttachments()
        {
            XmlNodeList lst = m_node.SelectNodes("CommonProps/Attachments/Attachment");
            // Returns null rather than an empty array when there are no Attachment elements.
            if (lst.Count == 0) return null;
            AttachmentType[] res = new AttachmentType[lst.Count];
            for (int i = 0; i < lst.Count; ++i)
                res[i] = GetAttachment(lst[i]);
            return res;
        }

        /// <summary>
        /// Получает свойства класса ItemType<T2>, та
        /// кие как Subject, Categories, Creation Time, Mime-content и тд.
        /// </summary>
        /// <param name="item">Элемент типа Item, 
        /// содержащий распаршенные данные ext-props</param>
        /// <returns>Ошибка парсинга</returns>
        public override ParserError GetProperties(ref ItemType item)
        {
            // The RTF and date values below become extended properties, which are gathered here
            // and added to the item once at the end.
            List<ExtendedPropertyType> extended = new List<ExtendedPropertyType>();
            // Both early returns leave item unchanged.
            if (m_node == null) return ParserError.NoNode;
            XmlNode commonProps = m_node.SelectSingleNode("CommonProps");
            if (commonProps == null) return ParserError.NoNode;
            String val = ""; // temp
            #region body
            XmlNode body = commonProps.SelectSingleNode("Body");
            // When Body exists, a non-empty HtmlBody wins over PlainBody, and if both are empty
            // item.Body becomes null; without a Body element any body set by the concrete parser
            // stays.
            if (body != null)
            {
                XmlNode html = body.SelectSingleNode("HtmlBody");
                XmlNode plainText = body.SelectSingleNode("PlainBody");
                BodyType b = new BodyType();
                if (html != null && html.InnerText.Length > 0)
                {
                    b.Value = html.InnerText;
                    b.BodyType1 = BodyTypeType.HTML;
                }
                else if (plainText != null && plainText.InnerText.Length > 0)
                {
                    b.Value = plainText.InnerText;
                    b.BodyType1 = BodyTypeType.Text;
                }
                else
                    b = null;
                item.Body = b;
            }
            #endregion
            #region categories
            XmlNodeList categories = commonProps.SelectNodes("Categories/Category");
            if (categories != null && categories.Count > 0)
            {
                var cate = new String[categories.Count];
                for (int i = 0; i < categories.Count; ++i)
                    cate[i] = categories[i].InnerText;
                item.Categories = cate;
            }
            #endregion
            #region culture
            if (TryToGetNodeValue(ref val, "Culture", commonProps))
                item.Culture = val;
            #endregion
            #region importance
            if (TryToGetNodeValue(ref val, "Importance", commonProps))
            {
                // The Importance text has to match an ImportanceChoicesType member name.
                item.Importance = GetEnumByName< ImportanceChoicesType>(val);
                item.ImportanceSpecified = true;
            }

            #endregion
            #region reminder
            if (TryToGetNodeValue(ref val, "ReminderIsSet", commonProps))
            {
                // Only the exact text 1 gives true; 0, true or any other text gives false, and the
                // field is still marked as specified.
                item.ReminderIsSet = val == "1" ? true : false;
                item.ReminderIsSetSpecified = true;
            }
            // The element name keeps the spelling ReminderMinutesBeforStart used by GetCommonXml,
            // and the text is stored as a string without validation.
            if (TryToGetNodeValue(ref val, "ReminderMinutesBeforStart", commonProps))
                item.ReminderMinutesBeforeStart = val; 
            XmlNode rtnode = commonProps.SelectSingleNode("ReminderDueBy");
            if (rtnode!=null)
            {
                // Parsed with the de-DE culture that GetCommonXml writes it with, so the day-first
                // order round-trips whatever the machine culture; unparseable text throws
                // FormatException out of this method.
                item.ReminderDueBy = DateTime.Parse(rtnode.InnerText, new CultureInfo("de-DE", false));
                item.ReminderDueBySpecified = true;
            }
            #endregion
            #region sensitivity
            if (TryToGetNodeValue(ref val, "Sensitivity", commonProps))
            {
                item.Sensitivity = GetEnumByName<SensitivityChoicesType>(val);
                item.SensitivitySpecified = true;
            }
            #endregion
            #region subject
            if (TryToGetNodeValue(ref val, "Subject", commonProps))
                item.Subject = val;
            #endregion
            #region body (RTF)
            // RtfBody holds base64 of uncompressed RTF. It is compressed with LZFu.encode and
            // stored as binary property 4105, which is 0x1009, the id GetCommonXml looks up and
            // decompresses. Boolean property 3615 is added as true alongside it. An empty RtfBody
            // adds neither.
            if (TryToGetNodeValue(ref val, "Body/RtfBody", commonProps) && val.Length > 0)
            {
                // add ext prop body is rtf
                byte[] tmp = Convert.FromBase64String(val);
                byte[] rtfbody = LZFu.encode(tmp);
                extended.Add(CreateExtendedProperty(3615, MapiPropertyTypeType.Boolean, "true"));
                extended.Add(CreateExtendedProperty(4105, MapiPropertyTypeType.Binary, Convert.ToBase64String(rtfbody)));
            }

           #endregion
            #region DateTimeCreated
            // Each date is parsed day-first with de-DE and AdjustToUniversal, formatted with a
            // pattern whose Z is a literal character, and stored as a SystemTime extended property
            // rather than in the DateTimeCreated member.
            if (TryToGetNodeValue(ref val, "DateTimeCreated", commonProps))
                extended.Add(CreateExtendedProperty(0x3007, MapiPropertyTypeType.SystemTime,
                    DateTime.Parse(val, new CultureInfo("de-DE", false), DateTimeStyles.AdjustToUniversal).ToString("yyyy-MM-ddTHH:mm:ssZ")));
           #endregion
           #region DateTimeSent
           // The remaining dates follow the same parse-and-format steps, and only the tag differs.
           if (TryToGetNodeValue(ref val, "DateTimeSent", commonProps))
               extended.Add(CreateExtendedProperty(0x0039, MapiPropertyTypeType.SystemTime,
                   DateTime.Parse(val, new CultureInfo("de-DE", false), DateTimeStyles.AdjustToUniversal).ToString("yyyy-MM-ddTHH:mm:ssZ")));
           #endregion
           #region DateTimeReceived
           if (TryToGetNodeValue(ref val, "DateTimeReceived", commonProps))
               extended.Add(CreateExtendedProperty(0x0E06, MapiPropertyTypeType.SystemTime,
                   DateTime.Parse(val, new CultureInfo("de-DE", false), DateTimeStyles.AdjustToUniversal).ToString("yyyy-MM-ddTHH:mm:ssZ")));
           #endregion
           #region DateTimeDelivery
           // Delivery, report and submit dates use the tags that GetCommonXml reads back, so their
           // stored strings are exported unchanged.
           if (TryToGetNodeValue(ref val, "DateTimeDelivery", commonProps))
               extended.Add(CreateExtendedProperty(0x0010, MapiPropertyTypeType.SystemTime,
                   DateTime.Parse(val, new CultureInfo("de-DE", false), DateTimeStyles.AdjustToUniversal).ToString("yyyy-MM-ddTHH:mm:ssZ")));
           #endregion
           #region DateTimeReport
           if (TryToGetNodeValue(ref val, "DateTimeReport", commonProps))
               extended.Add(CreateExtendedProperty(0x0032, MapiPropertyTypeType.SystemTime,
                   DateTime.Parse(val, new CultureInfo("de-DE", false), DateTimeStyles.AdjustToUniversal).ToString("yyyy-MM-ddTHH:mm:ssZ")));
           #endregion
           #region DateTimeProviderSubmit
           if (TryToGetNodeValue(ref val, "DateTimeProviderSubmit", commonProps))
               extended.Add(CreateExtendedProperty(0x0048, MapiPropertyTypeType.SystemTime,
                   DateTime.Parse(val, new CultureInfo("de-DE", false), DateTimeStyles.AdjustToUniversal).ToString("yyyy-MM-ddTHH:mm:ssZ")));
           #endregion
           #region DateTimeOriginalSubmit
           if (TryToGetNodeValue(ref val, "DateTimeOriginalSubmit", commonProps))
               extended.Add(CreateExtendedProperty(0x004e, MapiPropertyTypeType.SystemTime,
                   DateTime.Parse(val, new CultureInfo("de-DE", false), DateTimeStyles.AdjustToUniversal).ToString("yyyy-MM-ddTHH:mm:ssZ")));
           #endregion
           #region DateTimeOriginalDelivery
           if (TryToGetNodeValue(ref val, "DateTimeOriginalDelivery", commonProps))
               extended.Add(CreateExtendedProperty(0x0055, MapiPropertyTypeType.SystemTime,
                   DateTime.Parse(val, new CultureInfo("de-DE", false), DateTimeStyles.AdjustToUniversal).ToString("yyyy-MM-ddTHH:mm:ssZ")));
           #endregion
           #region IconIdx
           // IconIdx text is stored under an Integer property without a numeric check.
           if (TryToGetNodeValue(ref val, "IconIdx", commonProps))
               extended.Add(CreateExtendedProperty(0x1080, MapiPropertyTypeType.Integer, val.ToString()));
           #endregion
            AddExtendedPropsToItem(ref item, extended);
            return ParserError.OK;
        }

        /// <summary>
        /// Turns each ExtendedProps/ExtendedProp element into an extended property. It returns
        /// NoNode without touching item when there are none, and otherwise returns OK even if some
        /// entries were skipped with a trace warning.
        /// </summary>
        public ParserError GetExtProperties(ref ItemType item)
        {
            XmlNodeList lst = m_node.SelectNodes("ExtendedProps/ExtendedProp");
            if (lst.Count == 0) return ParserError.NoNode;
            List<ExtendedPropertyType> properties = new List<ExtendedPropertyType>();
            foreach (XmlNode node in lst)
            {
                string tag = "", val = "", type = "";
                // An entry needs Value, Tag and Type children, and only Value and Tag are checked
                // for emptiness.
                if (TryToGetNodeValue(ref val, "Value", node) &&
                    TryToGetNodeValue(ref tag, "Tag", node) &&
                    TryToGetNodeValue(ref type  , "Type", node) &&
                    !String.IsNullOrEmpty(val) && !String.IsNullOrEmpty(tag))
                {
                    // Tag is hexadecimal text. A value above 0xFFFF keeps only its upper 16 bits
                    // as the id, so 12340003 becomes 0x1234, while 1234 is used directly as
                    // 0x1234. Non-hex text throws FormatException.
                    UInt32 tagVal = Convert.ToUInt32(tag, 16);
                    int tagId = (int)(tagVal > 0xffff ? tagVal >> 16 : tagVal);
                    MapiPropertyTypeType mapiTypeExt =  GetEnumByName<MapiPropertyTypeType>(type);
                    
                    // Ids below 0x8000 are addressed by tag alone; ids from 0x8000 up also need a
                    // GUID child and are dropped without one.
                    if (tagId < 0x8000)
                    {
                        properties.Add(CreateExtendedProperty(tagId, mapiTypeExt, val));
                    }
                    else
                    {
                        string guid = "";
                        if (TryToGetNodeValue(ref guid, "GUID", node))
                            properties.Add(CreateExtendedProperty(guid, tagId, mapiTypeExt, val));
                        else
                            System.Diagnostics.Trace.WriteLine("[WARNING] Bad xml: no GUID for prop ");
                    }
                }
                else
                    System.Diagnostics.Trace.WriteLine("[WARNING] Bad xml: bad ExtProps ");
            }
            AddExtendedPropsToItem(ref item, properties);
            return ParserError.OK;
        }

        /// <summary>
        /// Moves what a downgraded MessageType still needs onto the new ItemType: its own extended
        /// properties first, then the sender's name and address as string properties 0xc1a and
        /// 0xc1f, and then its ItemClass.
        /// </summary>
        public ParserError GetExtProperties(ref ItemType item, MessageType email)
        {
            List<ExtendedPropertyType> properties = new List<ExtendedPropertyType>();
            AddExtendedPropsToItem(ref item, email.ExtendedProperty);
            if (email.From != null)
            {
                properties.Add(CreateExtendedProperty(0xc1a, MapiPropertyTypeType.String, email.From.Item.Name));
                properties.Add(CreateExtendedProperty(0xc1f, MapiPropertyTypeType.String, email.From.Item.EmailAddress));
            }
            AddExtendedPropsToItem(ref item, properties);
            item.ItemClass = email.ItemClass;
            return ParserError.OK;
        }

        /// <summary>
        /// Works like the MessageType overload for a PostItemType, but does not copy ItemClass.
        /// </summary>
        public ParserError GetExtProperties(ref ItemType item, PostItemType post)
        {
            List<ExtendedPropertyType> properties = new List<ExtendedPropertyType>();
            AddExtendedPropsToItem(ref item, post.ExtendedProperty);
            if (post.From != null)
            {
                properties.Add(CreateExtendedProperty(0xc1a, MapiPropertyTypeType.String, post.From.Item.Name));
                properties.Add(CreateExtendedProperty(0xc1f, MapiPropertyTypeType.String, post.From.Item.EmailAddress));
            }
            AddExtendedPropsToItem(ref item, properties);
            return ParserError.OK;
        }


        /// <summary>
        /// Sets node with xml that has internal structure
        /// </summary>
        /// <param name="item">Item with all required props</param>
        /// <returns>Item node</returns>
        public override XmlNode GetXml(ItemType item)
        {
            // m_XmlDoc creates the element without inserting it anywhere; the caller appends the
            // returned node.
            XmlNode item_node =  m_XmlDoc.CreateElement("Item");

            // set item set
            XmlNode temp = item_node.AppendChild(m_XmlDoc.CreateElement("ItemType"));
            // GetItem reads this type name back through GetItemType.
            temp.InnerText = GetTypeOfItem(item);
            // The concrete parser is always created for Exchange2007, whatever verES holds.
            // Children come out in the order ItemType, CommonProps, then the concrete parser's
            // node when one exists for the type.
            XmlParser parser = XmlParserFactory.CreateXmlParser(GetItemType(temp), item_node,
                ExchangeVersionType.Exchange2007);


            // set common set
            item_node.AppendChild(GetCommonXml(item));
            
            // set concrete props
            if (parser != null)
                item_node.AppendChild(parser.GetXml(item));

            return item_node;
        }
        /// <summary>
        /// Get XML node for common message properties
        /// </summary>
        /// <param name="item">Message to parse</param>
        /// <returns>XmlElement node for full-xml message</returns>
        private XmlNode GetCommonXml(ItemType item)
        {
            // Mirrors GetProperties: each element is written only when the item holds a value,
            // under the name that GetProperties looks for.
            XmlNode item_node = m_XmlDoc.CreateElement("CommonProps");
          
            #region common propreties
            #region attachments
            // Attachment content comes from the shared static mailbox manager, so the string-based
            // XmlItemParser constructor must have set it first.
            if (item.Attachments != null && item.Attachments.Length > 0 )
            {
                XmlAttachmentParser attachParser  = new XmlAttachmentParser(null, ExchangeVersionType.Exchange2013);
                item_node.AppendChild(attachParser.GetXml(item));   
            }
            #endregion
            #region body
            if (item.Body!=null)
            {
                XmlNode bnode = item_node.AppendChild(m_XmlDoc.CreateElement("Body"));
                XmlNode body = null;
                // Any body type other than Text, HTML included, is written as HtmlBody.
                if (item.Body.BodyType1 == BodyTypeType.Text)
                    body = bnode.AppendChild(m_XmlDoc.CreateElement("PlainBody"));
                else
                    body = bnode.AppendChild(m_XmlDoc.CreateElement("HtmlBody"));
                body.InnerText = item.Body.Value;
                // Property 0x1009 holds the LZFu-compressed RTF that GetProperties creates; it is
                // decompressed and written as base64 in a CDATA section inside Body, so it is
                // exported only when the item also has a Body.
                ExtendedPropertyType rtfProp = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x1009);
                if (rtfProp != null)
                {
                    XmlNode rtfNode = bnode.AppendChild(m_XmlDoc.CreateElement("RtfBody"));
                    byte[] tmp = Convert.FromBase64String((string)rtfProp.Item);
                    string result = Convert.ToBase64String(LZFu.decode(tmp));
                    result = result.Trim(new char[]{'\0'});
                    XmlCDataSection cdata = m_XmlDoc.CreateCDataSection(result);
                    rtfNode.AppendChild(cdata);
                }
            }
            #endregion
            #region categories
            if (item.Categories != null && item.Categories.Length > 0)
            {
                XmlNode cat = item_node.AppendChild(m_XmlDoc.CreateElement("Categories"));
                foreach (string val in item.Categories)
                {
                    XmlNode node = cat.AppendChild(m_XmlDoc.CreateElement("Category"));
                    node.InnerText = val;
                }
            }
            #endregion
            #region culture
            if (item.Culture!=null)
            {
                XmlNode node = item_node.AppendChild(m_XmlDoc.CreateElement("Culture"));
                node.InnerText = item.Culture;
            }
            #endregion
            #region DateTimeCreated
            // DateTimeCreated, DateTimeReceived and DateTimeSent are written with de-DE
            // formatting, the culture GetProperties parses with; on import they become extended
            // properties 0x3007, 0x0E06 and 0x0039 rather than these members.
            if (item.DateTimeCreatedSpecified)
            {
                XmlNode node = item_node.AppendChild(m_XmlDoc.CreateElement("DateTimeCreated"));
                node.InnerText = item.DateTimeCreated.ToString(new CultureInfo("de-DE", false));
            }
            #endregion
            #region DateTimeReceived
            if (item.DateTimeReceivedSpecified)
            {
                XmlNode node = item_node.AppendChild(m_XmlDoc.CreateElement("DateTimeReceived"));
                node.InnerText = item.DateTimeReceived.ToString(new CultureInfo("de-DE", false));
            }
            #endregion
            #region DateTimeSent
            if (item.DateTimeSentSpecified)
            {
                XmlNode node = item_node.AppendChild(m_XmlDoc.CreateElement("DateTimeSent"));
                node.InnerText = item.DateTimeSent.ToString(new CultureInfo("de-DE", false));
            }
            #endregion
            #region importance
            if (item.ImportanceSpecified)
            {
                XmlNode node = item_node.AppendChild(m_XmlDoc.CreateElement("Importance"));
                node.InnerText = item.Importance.ToString();
            }
            #endregion
            #region isDraft
            if (item.IsDraftSpecified)
            {
                XmlNode node = item_node.AppendChild(m_XmlDoc.CreateElement("IsDraft"));
                // Booleans are written as 1 or 0.
                node.InnerText = Convert.ToInt32(item.IsDraft).ToString();
            }
            #endregion
            #region reminder
            // ReminderMinutesBeforStart is written only together with ReminderIsSet.
            if (item.ReminderIsSetSpecified)
            {
                XmlNode node = item_node.AppendChild(m_XmlDoc.CreateElement("ReminderIsSet"));
                node.InnerText = Convert.ToInt32(item.ReminderIsSet).ToString();
                XmlNode rmsnode = item_node.AppendChild(m_XmlDoc.CreateElement("ReminderMinutesBeforStart"));
                rmsnode.InnerText = item.ReminderMinutesBeforeStart;
            }
            if (item.ReminderDueBySpecified)
            {
                XmlNode node = item_node.AppendChild(m_XmlDoc.CreateElement("ReminderDueBy"));
                node.InnerText = item.ReminderDueBy.ToString(new CultureInfo("de-DE", false));
            }
            #endregion
            #region sensetivity
            if (item.SensitivitySpecified)
            {
                XmlNode node = item_node.AppendChild(m_XmlDoc.CreateElement("Sensitivity"));
                node.InnerText = item.Sensitivity.ToString();
            }
            #endregion
            #region subject
            if (item.Subject != null)
            {
                XmlNode node = item_node.AppendChild(m_XmlDoc.CreateElement("Subject"));
                node.InnerText = item.Subject;
            }
            #endregion
            #region Extended properties
            // These five dates exist only as extended properties, filled by GetProperties on
            // import, and are written as their stored values, which the cast requires to be
            // strings.
            ExtendedPropertyType pType = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x10);
            if (pType != null)
            {
                XmlNode node = item_node.AppendChild(m_XmlDoc.CreateElement("DateTimeDelivery"));
                node.InnerText = (string)pType.Item;
            }
            pType = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x32);
            if (pType != null)
            {
                XmlNode node = item_node.AppendChild(m_XmlDoc.CreateElement("DateTimeReport"));
                node.InnerText = (string)pType.Item;
            }
            pType = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x48);
            if (pType != null)
            {
                XmlNode node = item_node.AppendChild(m_XmlDoc.CreateElement("DateTimeProviderSubmit"));
                node.InnerText = (string)pType.Item;
            }
            pType = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x4e);
            if (pType != null)
            {
                XmlNode node = item_node.AppendChild(m_XmlDoc.CreateElement("DateTimeOriginalSubmit"));
                node.InnerText = (string)pType.Item;
            }
            pType = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x55);
            if (pType != null)
            {
                XmlNode node = item_node.AppendChild(m_XmlDoc.CreateElement("DateTimeOriginalDelivery"));
                node.InnerText = (string)pType.Item;
            }
            #endregion
            #endregion
            return item_node;
        }

        /// <summary>
        /// Set by GetItem from the ItemType child, and holds its default until GetItem runs.
        /// </summary>
        ItemTypesEnum m_itemType { get; set; }

        /// <summary>
        /// Passes this parser's verES on, so version-gated attachment fields follow the outer
        /// item's version.
        /// </summary>
        private AttachmentType GetAttachment(XmlNode node)
        {
            XmlAttachmentParser atp = new XmlAttachmentParser(node, verES);
            return atp.GetAttachment();
        }
    } // end of xmlItemParser

    /// <summary>
    /// Reads one Attachment element into a file or item attachment and writes an item's attachment
    /// list back out.
    /// </summary>
    class XmlAttachmentParser : BaseXmlParser
    {
        public XmlAttachmentParser(XmlNode node = null, ExchangeVersionType ver = ExchangeVersionType.Exchange2013)
        {
            SetNode(node);
            m_parserTag = "Attachment"; m_parserType = ItemTypesEnum.None;
            verES = ver;
        }

        public AttachmentType GetAttachment()
        {
            // Only File and Item attachment types produce a result; any other type returns null.
            ItemTypesEnum type = GetItemType(m_node.SelectSingleNode("AttachmentType"));
            AttachmentType res = null;
            switch (type)
            {
                case ItemTypesEnum.File: res = GetFileAttachment(m_node.SelectSingleNode("File"), verES); break;
                case ItemTypesEnum.Item: res = GetItemAttachment(m_node.SelectSingleNode("Item")); break;
            }
            // Name and ContentId are read from the Attachment element itself, not from its File or
            // Item child.
            if (res != null)
            {
                res.Name = GetNodeValueIfExist("Name", m_node);
                res.ContentId = GetNodeValueIfExist("ContentId", m_node);
                string val = "";
                // IsInline applies only to versions after Exchange2007_SP1 in enum order, and any
                // text except 0 means true, unlike ReminderIsSet where only 1 does.
                if (TryToGetNodeValue(ref val, "IsInline", m_node) &&
                    (int)verES > (int)ExchangeVersionType.Exchange2007_SP1)
                {
                    res.IsInline = val == "0" ? false : true;
                    res.IsInlineSpecified = true;
                }
            }
            return res;
        }

        /// <summary>
        /// Sets node with xml that has internal structure
        /// </summary>
        /// <param name="item">Item with attachments</param>
        /// <returns>Attachments node</returns>
        public override XmlNode GetXml(ItemType item)
        {
            // Returns null for an item without attachments; GetCommonXml calls this only when
            // there is at least one.
            if (item.Attachments == null) return null;
            #region attachments
            XmlNode attach_node = m_XmlDoc.CreateElement("Attachments");
            foreach (AttachmentType attach in item.Attachments)
            {
                XmlNode subNode = attach_node.AppendChild(m_XmlDoc.CreateElement("Attachment"));
                XmlNode name = subNode.AppendChild(m_XmlDoc.CreateElement("Name"));
                name.InnerText = attach.Name;
                // IsInline and ContentId are written for every attachment, though GetAttachment
                // reads IsInline back only on newer versions.
                XmlNode inline = subNode.AppendChild(m_XmlDoc.CreateElement("IsInline"));
                inline.InnerText = (attach.IsInline) ? "1" : "0";
                    XmlNode contId = subNode.AppendChild(m_XmlDoc.CreateElement("ContentId"));
                    contId.InnerText = attach.ContentId;

                XmlNode typeNode = subNode.AppendChild(m_XmlDoc.CreateElement("AttachmentType"));
                // Content is fetched again by AttachmentId through the shared static mailbox
                // manager rather than taken from the attachment in item.Attachments.
                AttachmentType t = m_MailBox.GetAttachment(attach.AttachmentId);
           
                // File content is written as base64 inside a CDATA section under File/Data, which
                // GetFileAttachment decodes.
                if (t is FileAttachmentType)
                {
                    typeNode.InnerText = ItemTypesEnum.File.ToString();
                    XmlNode contNode = subNode.AppendChild(m_XmlDoc.CreateElement("File"));
                    XmlNode cont = contNode.AppendChild(m_XmlDoc.CreateElement("Data"));
                    XmlCDataSection cdata1 = m_XmlDoc.CreateCDataSection(Convert.ToBase64String((t as FileAttachmentType).Content));
                    cont.AppendChild(cdata1);
                }
                else
                {
                    // Any attachment that is not a file is treated as an item attachment. Its
                    // inner item is serialized recursively through a new XmlItemParser, and the
                    // resulting Item element sits directly under Attachment, where GetAttachment
                    // looks for it.
                    typeNode.InnerText = ItemTypesEnum.Item.ToString();
                    XmlItemParser psr = new XmlItemParser(null, ExchangeVersionType.Exchange2013);
                    subNode.AppendChild(psr.GetXml((t as ItemAttachmentType).Item));
                }
            }
            #endregion
            return attach_node;
        }
        
        /// <summary>
        /// The verES parameter hides the field of the same name; GetAttachment passes the field's
        /// value.
        /// </summary>
        private FileAttachmentType GetFileAttachment(XmlNode node, ExchangeVersionType verES)
        {
            if (node == null) return null;
            FileAttachmentType atach = new FileAttachmentType();

            string path = "";
            //404. Message with file attachment don`t contain file, but file path
            if (TryToGetNodeValue(ref path, "FilePath", node))
            {
                atach.Content = System.IO.File.ReadAllBytes(path);
            }
            else
                atach.Content = Convert.FromBase64String(GetNodeValueIfExist("Data", node));
            if (atach.Content == null) atach.Content = new byte[1] { 0 };
            string val = "";
            // IsContactPhoto is numeric text: any non-zero number gives true, 0 gives false and
            // non-numeric text throws FormatException. It is applied only to versions after
            // Exchange2007_SP1.
            if (TryToGetNodeValue(ref val, "IsContactPhoto", node) &&
                (int)verES > (int)ExchangeVersionType.Exchange2007_SP1)
            {
                bool isphoto = Convert.ToBoolean(Convert.ToInt32(val));
                atach.IsContactPhoto = isphoto;
                atach.IsContactPhotoSpecified = true;
            }
            return atach;
        }

        private ItemAttachmentType GetItemAttachment(XmlNode node)
        {
            if (node == null) return null;
            ItemAttachmentType itemAttach = new ItemAttachmentType();
            // The nested item goes through the full GetItem path of a new XmlItemParser built with
            // the default Exchange2013 version, not this parser's verES.
            XmlItemParser par = new XmlItemParser(node);
            itemAttach.Item = par.GetItem();
            return itemAttach;
        }
    } // end of xmlAttacmentParser
}
