/*
 * Maps sticky-note XML to an EWS MessageType and maps a sticky note's extended properties back to
 * XML. The constructor fixes the parser's item kind, XML tag and item class. GetProperties sets
 * the class, the From and To addresses, and up to five integer extended properties from optional
 * Note* elements. GetXml reads the same property ids back into an Activity element.
 */
using System.Xml;
using System.Collections.Generic;
using eswrapper.ExchangeWebServices;

namespace eswrapper.xmlparser
{
	#region StickyNote XML parser
	internal class XmlStickyNoteParser : XmlParser
	{
		/// <summary>
		/// Both arguments are optional; node can be set here or later through SetNode, and
		/// GetProperties returns NoNode until it is non-null.
		/// </summary>
		public XmlStickyNoteParser(XmlNode node = null, ExchangeVersionType ver = ExchangeVersionType.Exchange2013)
			: base()
		{
			SetNode(node);
			m_parserType = ItemTypesEnum.Note;
			m_parserTag = "StickyNote";
			m_classType = "IPM.StickyNote";
			verES = ver;
		}

		#region GetProperty override
		public override ParserError GetProperties(ref ItemType item)
		{
			if (m_node == null)
				return ParserError.NoNode;

			// Expects item to be a MessageType, which FactoryItemType creates for
			// ItemTypesEnum.Note.
			MessageType msg = item as MessageType;
			string value = null;

			msg.ItemClass = m_classType;

			// required values
			// from
			XmlNode sender = m_node.SelectSingleNode("From/EmailAddress");
			// From is assigned only when GetEmailAddress returns a value, so an unusable address
			// leaves From unset.
			if (sender != null)
			{
				var from = GetEmailAddress(sender);
				if (from != null)
				{
					msg.From = new SingleRecipientType();
					msg.From.Item = from;
				}
			}
			// to
			var tonodes = m_node.SelectNodes("ToRecipients/EmailAddress");
			// Each GetEmailAddress result is stored as returned, so a null result leaves a null
			// slot in ToRecipients.
			if (tonodes.Count > 0)
			{
				msg.ToRecipients = new EmailAddressType[tonodes.Count];
				for (int i = 0; i < tonodes.Count; i++)
				{
					msg.ToRecipients[i] = GetEmailAddress(tonodes[i]);
				}
			}

			// extended properties
			List<ExtendedPropertyType> exproplist = new List<ExtendedPropertyType>();
			// Each Note* element is optional and adds one integer extended property when present.
			// All five use the same property set and a distinct id, and the value text is passed
			// on unchanged.
			if (TryToGetNodeValue(ref value, "NoteColor", m_node))
			{
				exproplist.Add(CreateExtendedProperty("0006200E-0000-0000-C000-000000000046", 35584, MapiPropertyTypeType.Integer, value));
			}
			if (TryToGetNodeValue(ref value, "NoteHeight", m_node))
			{
				exproplist.Add(CreateExtendedProperty("0006200E-0000-0000-C000-000000000046", 35586, MapiPropertyTypeType.Integer, value));
			}
			if (TryToGetNodeValue(ref value, "NoteLeft", m_node))
			{
				exproplist.Add(CreateExtendedProperty("0006200E-0000-0000-C000-000000000046", 35588, MapiPropertyTypeType.Integer, value));
			}
			if (TryToGetNodeValue(ref value, "NoteTop", m_node))
			{
				exproplist.Add(CreateExtendedProperty("0006200E-0000-0000-C000-000000000046", 35589, MapiPropertyTypeType.Integer, value));
			}
			if (TryToGetNodeValue(ref value, "NoteWidth", m_node))
			{
				exproplist.Add(CreateExtendedProperty("0006200E-0000-0000-C000-000000000046", 35587, MapiPropertyTypeType.Integer, value));
			}
			// Runs even when the list is empty.
			AddExtendedPropsToItem(ref item, exproplist);

			return ParserError.OK;
		}
		#endregion

		#region GetXml override
		/// <summary>
		/// Output goes under an Activity element, not under m_parserTag. Each property is emitted
		/// only if the item carries that id, using the same id-to-tag pairs that GetProperties
		/// uses.
		/// </summary>
		public override XmlNode GetXml(ItemType item)
		{
			XmlNode activity = m_XmlDoc.CreateElement("Activity");

			ExtendedPropertyType prop = null;

			prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 35584);
			if (prop != null)
			{
				XmlNode colorNode = activity.AppendChild(m_XmlDoc.CreateElement("NoteColor"));
				// The cast assumes the property value is held as a string.
				colorNode.InnerText = (string)prop.Item;
			}

			prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 35586);
			if (prop != null)
			{
				XmlNode heightNode = activity.AppendChild(m_XmlDoc.CreateElement("NoteHeight"));
				heightNode.InnerText = (string)prop.Item;
			}

			prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 35587);
			if (prop != null)
			{
				XmlNode widthNode = activity.AppendChild(m_XmlDoc.CreateElement("NoteWidth"));
				widthNode.InnerText = (string)prop.Item;
			}

			prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 35588);
			if (prop != null)
			{
				XmlNode leftNode = activity.AppendChild(m_XmlDoc.CreateElement("NoteLeft"));
				leftNode.InnerText = (string)prop.Item;
			}

			prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 35589);
			if (prop != null)
			{
				XmlNode topNode = activity.AppendChild(m_XmlDoc.CreateElement("NoteTop"));
				topNode.InnerText = (string)prop.Item;
			}

			return activity;
		}
		#endregion
	}
	#endregion
}
