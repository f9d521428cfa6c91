/*
 * Converts a mail message between its XML Note element and a MessageType. GetProperties fills the
 * item passed in from the current node, setting the item class, sender, from, read flag and the
 * four recipient lists. GetXml builds a Note element in the shared document from the same fields,
 * using the element names that GetProperties reads, so output from GetXml can be parsed back. Both
 * directions use the base helpers GetEmailAddress and GetEmailAdressXml for each address.
 */
#define TRACE
using System;
using System.Xml;
using eswrapper.ExchangeWebServices;
namespace eswrapper.xmlparser
{
    class XmlEmailParser : XmlParser
    {
        #region Constructors
        /// <summary>
        /// The node may be set later through SetNode; until then GetProperties returns NoNode.
        /// </summary>
        public XmlEmailParser(XmlNode node = null,
                                ExchangeVersionType ver = ExchangeVersionType.Exchange2013)
        {
            SetNode(node);
            m_parserType=ItemTypesEnum.Note;
            m_parserTag="Note";
            m_classType="IPM.Note";
            verES = ver;
        }
        #endregion

        #region Methods
        public override ParserError GetProperties(ref ItemType item)
        {
            if (m_node==null)
                return ParserError.NoNode;

            // The caller must pass a MessageType; any other type makes the cast yield null and the
            // first assignment below throw.
            MessageType email=item as MessageType;
            string strValue=null;

            email.ItemClass=m_classType;

            XmlNode node=null;

            // Sender and From are set only when the element exists and holds a name or an address;
            // otherwise the item keeps whatever value it had.
            node = m_node.SelectSingleNode("Sender/EmailAddress");
            if (node != null)
            {
                EmailAddressType addr=GetEmailAddress(node);

                if (addr!=null)
                {
                    email.Sender=new SingleRecipientType();
                    email.Sender.Item=addr;
                }
            }

            node = m_node.SelectSingleNode("From/EmailAddress");
            if (node != null)
            {
                EmailAddressType addr=GetEmailAddress(node);

                if (addr!=null)
                {
                    email.From=new SingleRecipientType();
                    email.From.Item=addr;
                }
            }

            strValue = GetNodeValueIfExist("IsRead", m_node);
            // Only the text 1 means read; 0, any other text or a missing element gives false.
            // IsReadSpecified is set in every case, so the flag is always sent.
            email.IsRead = (strValue == "1") ? true : false;
            email.IsReadSpecified = true;

            XmlNodeList nodelist=m_node.SelectNodes("ToRecipients/EmailAddress");

            if (nodelist.Count>0)
            {
                email.ToRecipients=new EmailAddressType[nodelist.Count];
               
                // There is one slot per EmailAddress element. An element with neither address nor
                // name leaves a null slot, because GetEmailAddress returns null for it.
                for (int i=0; i<nodelist.Count; ++i)
                    email.ToRecipients[i]=GetEmailAddress(nodelist[i]);
            }

            nodelist=m_node.SelectNodes("ReplyTo/EmailAddress");

            if (nodelist.Count>0)
            {
                email.ReplyTo=new EmailAddressType[nodelist.Count];
               
                for (int i=0; i<nodelist.Count; ++i)
                    email.ReplyTo[i]=GetEmailAddress(nodelist[i]);
            }

            nodelist=m_node.SelectNodes("CcRecipients/EmailAddress");
            
            if (nodelist.Count>0)
            {
                email.CcRecipients=new EmailAddressType[nodelist.Count];
               
                for (int i=0; i<nodelist.Count; ++i)
                    email.CcRecipients[i]=GetEmailAddress(nodelist[i]);
            }

            nodelist=m_node.SelectNodes("BccRecipients/EmailAddress");
            
            if (nodelist.Count>0)
            {
                email.BccRecipients=new EmailAddressType[nodelist.Count];
               
                for (int i=0; i<nodelist.Count; ++i)
                    email.BccRecipients[i]=GetEmailAddress(nodelist[i]);
            }

            return ParserError.OK;
        }

        /// <summary>
        /// Requires m_XmlDoc to be assigned, since every element is created from it. The returned
        /// Note element is not attached to the document, so the caller must append it.
        /// </summary>
        public override XmlNode GetXml(ItemType item)
        {
            MessageType email = item as MessageType;
            XmlNode root = m_XmlDoc.CreateElement("Note");

            XmlNode xmlSender = null;
            XmlNode xmlBcc = null;
            XmlNode xmlCc = null;
            XmlNode xmlFrom = null;
            XmlNode xmlIsRead = null;
            XmlNode xmlTo = null;
            XmlNode xmlReplyTo = null;

            // Each block adds its element only when the field is set, and recipient lists only
            // when they hold at least one entry, so absent fields produce no empty elements.
            if (email.Sender != null)
            {
                xmlSender = root.AppendChild(m_XmlDoc.CreateElement("Sender"));
                xmlSender.AppendChild(GetEmailAdressXml(email.Sender.Item));
            }

            if (email.BccRecipients != null)
            {
                if (email.BccRecipients.Length > 0)
                {
                    xmlBcc = root.AppendChild(m_XmlDoc.CreateElement("BccRecipients"));

                    foreach (EmailAddressType item_addr in email.BccRecipients)
                        xmlBcc.AppendChild(GetEmailAdressXml(item_addr));
                }
            }

            if (email.CcRecipients != null)
            {
                if (email.CcRecipients.Length > 0)
                {
                    xmlCc = root.AppendChild(m_XmlDoc.CreateElement("CcRecipients"));

                    foreach (EmailAddressType item_addr in email.CcRecipients)
                        xmlCc.AppendChild(GetEmailAdressXml(item_addr));
                }
            }

            if (email.From != null)
            {
                xmlFrom = root.AppendChild(m_XmlDoc.CreateElement("From"));
                xmlFrom.AppendChild(GetEmailAdressXml(email.From.Item));
            }

            if (email.IsReadSpecified)
            {
                xmlIsRead = root.AppendChild(m_XmlDoc.CreateElement("IsRead"));
                // Convert.ToInt32 on the bool writes 1 or 0, matching the value that GetProperties
                // treats as read.
                xmlIsRead.InnerText = Convert.ToInt32(email.IsRead).ToString();
            }

            if (email.ToRecipients != null)
            {
                if (email.ToRecipients.Length > 0)
                {
                    xmlTo = root.AppendChild(m_XmlDoc.CreateElement("ToRecipients"));

                    foreach (EmailAddressType item_addr in email.ToRecipients)
                        xmlTo.AppendChild(GetEmailAdressXml(item_addr));
                }
            }

            if (email.ReplyTo != null)
            {
                if (email.ReplyTo.Length > 0)
                {
                    xmlReplyTo = root.AppendChild(m_XmlDoc.CreateElement("ReplyTo"));

                    foreach (EmailAddressType item_addr in email.ReplyTo)
                        xmlReplyTo.AppendChild(GetEmailAdressXml(item_addr));
                }
            }

            return root;
        }
        #endregion
    }
}
