/*
 * Fills a PostItemType from the current XML node with the class IPM.Post, sender, from and read
 * flag. Converting a post back to XML is not supported, and GetXml throws.
 */
#define TRACE
using System;
using System.Xml;
using eswrapper.ExchangeWebServices;

namespace eswrapper.xmlparser
{
    class XmlPostParser : XmlParser
    {
        #region Constructors
        public XmlPostParser(XmlNode node = null,
                                ExchangeVersionType ver = ExchangeVersionType.Exchange2013)
        {
            SetNode(node);
            m_parserType=ItemTypesEnum.Post;
            m_parserTag="Post";
            m_classType="IPM.Post";
            verES = ver;
        }
        #endregion

        #region Methods
        public override ParserError GetProperties(ref ItemType item)
        {
            if (m_node==null)
                return ParserError.NoNode;

            // The item must be a PostItemType, which GetItem supplies for this parser's Post type.
            PostItemType post=item as PostItemType;

            post.ItemClass=m_classType;

            XmlNode node=null;

            node = m_node.SelectSingleNode("Sender/EmailAddress");
            if (node != null)
            {
                EmailAddressType addr=GetEmailAddress(node);

                if (addr!=null)
                {
                    post.Sender=new SingleRecipientType();
                    post.Sender.Item=addr;
                }
            }

            node = m_node.SelectSingleNode("From/EmailAddress");
            if (node != null)
            {
                EmailAddressType addr=GetEmailAddress(node);

                if (addr!=null)
                {
                    post.From=new SingleRecipientType();
                    post.From.Item=addr;
                }
            }

            var strValue = GetNodeValueIfExist("IsRead", m_node);
            // Only the text 1 means read; anything else or a missing element gives false, and
            // IsReadSpecified is set in every case.
            post.IsRead = (strValue == "1") ? true : false;
            post.IsReadSpecified = true;

            return ParserError.OK;
        }

        public override XmlNode GetXml(ItemType item)
        {
            throw new Exception("No method found. XmlPostParser::GetXml()");
        }
        #endregion
    }
}
