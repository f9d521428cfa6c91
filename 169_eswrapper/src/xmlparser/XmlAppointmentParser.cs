/*
 * Converts between an Appointment XML element and an Exchange Web Services calendar item, in both
 * directions. GetProperties reads child elements of the node set in the constructor and fills a
 * CalendarItemType, including attendees, recurrence and extended properties. GetXml turns a
 * calendar item back into an element named by m_parserTag, writing only the fields that are
 * flagged as specified or are non-null. Recurrence is handled by m_recurrenceParser in both
 * directions. The server version passed to the constructor decides whether MeetingTimeZone is
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using eswrapper.ExchangeWebServices;
using System.Xml;
using System.Globalization;

namespace eswrapper.xmlparser
{
    class XmlAppointmentParser : XmlParserWithRecurrence
    {

        /// <summary>
        /// The node may be null at construction; GetProperties then returns NoNode until a node is
        /// set. m_parserTag names the root element that GetXml creates, and m_classType is copied
        /// into ItemClass on every parse.
        /// </summary>
        public XmlAppointmentParser(XmlNode node = null, ExchangeVersionType ver = ExchangeVersionType.Exchange2013)
        {
            SetNode(node);
            m_parserType = ItemTypesEnum.Appointment;
            m_parserTag = "Appointment";
            m_classType = "IPM.Appointment";
            verES = ver;
        }

        /// <summary>
        /// The item must already be a CalendarItemType, because all values are written through that
        /// cast. Each optional field is set only when its element exists, and its matching
        /// Specified flag is raised with it so the value is serialized. Extended properties are
        /// gathered into a list and attached to the item in one call at the end.
        /// </summary>
        public override ParserError GetProperties(ref ItemType item)
        {
            if (m_node == null){
                return ParserError.NoNode;
            }
            CalendarItemType CI = item as CalendarItemType;
            List<ExtendedPropertyType> extendedPropsList = new List<ExtendedPropertyType>();
            CI.ItemClass = m_classType;
            // The same buffer is reused for every optional element read below; each value is
            // consumed inside its own if block.
            string condString = "";

            if (TryToGetNodeValue(ref condString, "ConferenceType", m_node))
            {
                CI.ConferenceType = Convert.ToInt32(condString);
                CI.ConferenceTypeSpecified = true;
            }

            if (TryToGetNodeValue(ref condString, "Start", m_node))
            {
                // Dates are parsed with the German culture, which expects day-first dotted dates.
                // GetXml writes them with the same culture, so a value round-trips between the two
                // methods.
                CI.Start = DateTime.Parse(condString, new CultureInfo("de-DE", false));
                CI.StartSpecified = true;
            }

            if (TryToGetNodeValue(ref condString, "End", m_node))
            {
                CI.End = DateTime.Parse(condString, new CultureInfo("de-DE", false));
                CI.EndSpecified = true;
            }

            if (TryToGetNodeValue(ref condString, "IsAllDayEvent", m_node))
            {
                // Only the exact text "1" gives true; any other text, including "true", gives
                // false while still marking the field as specified.
                CI.IsAllDayEvent = (condString == "1" ? true : false);
                CI.IsAllDayEventSpecified = true;
                // The flag is also stored as an integer extended property in the given property
                // set, under the id parsed from the hex string "8207", which is 33287. The raw
                // text, not the bool, is passed as the value.
                extendedPropsList.Add(CreateExtendedProperty("00062002-0000-0000-C000-000000000046", Convert.ToInt32("8207", 16), MapiPropertyTypeType.Integer, condString));
            }

            if (TryToGetNodeValue(ref condString, "IsOnlineMeeting", m_node))
            {
                CI.IsOnlineMeeting = (condString == "1" ? true : false);
                CI.IsOnlineMeetingSpecified = true;
            }

            if (TryToGetNodeValue(ref condString, "LegacyFreeBusyStatus", m_node))
            {
                CI.LegacyFreeBusyStatus = GetEnumByName<LegacyFreeBusyType>(condString);
                CI.LegacyFreeBusyStatusSpecified = true;
            }
            // Location and NetShowUrl are assigned without a presence check, so the property takes
            // whatever the helper returns when the element is missing.
            CI.Location = TryToGetNodeValue("Location", m_node);

            //MeetingTimeZone is only used before Exchange 2010
            if (verES < ExchangeVersionType.Exchange2010)
            {
                XmlNode timeZoneNode = m_node.SelectSingleNode("MeetingTimeZone");
                if (timeZoneNode != null)
                {
                    CI.MeetingTimeZone = new TimeZoneType();
                    CI.MeetingTimeZone.BaseOffset = TryToGetNodeValue("BaseOffset", timeZoneNode);
                    CI.MeetingTimeZone.TimeZoneName = TryToGetNodeValue("TimeZoneName", timeZoneNode);
                }
            }

            CI.NetShowUrl = TryToGetNodeValue("NetShowUrl", m_node);
            
            // Each EmailAddress under Attendees is sorted by its AttendeeType child into the
            // required, optional or resource list, or becomes the organizer.
            XmlNodeList attendeeList = m_node.SelectNodes("Attendees/EmailAddress");

            if (attendeeList.Count > 0)
            {
                List<AttendeeType> requiredList = new List<AttendeeType>();
                List<AttendeeType> optionalList = new List<AttendeeType>();
                List<AttendeeType> resourcesList = new List<AttendeeType>();

                for (int i = 0; i < attendeeList.Count;i++)
                {
                    AttendeeType attendee = new AttendeeType();

                    attendee.Mailbox = GetEmailAddress(attendeeList[i]);
                    // Attendees start as one-off mailboxes; the organizer case below changes this
                    // to Mailbox on the same object.
                    attendee.Mailbox.MailboxType = MailboxTypeType.OneOff;

                    string attendeeTypeStr = GetNodeValueIfExist("AttendeeType", attendeeList[i], "");
                    AttendeeTypeEnum attType = GetEnumByName<AttendeeTypeEnum>(attendeeTypeStr);
                    switch (attType)
                    {
                        case AttendeeTypeEnum.Optional:
                            optionalList.Add(attendee);
                            break;
                        case AttendeeTypeEnum.Organizer:
                            // If several entries are marked Organizer, each replaces the previous
                            // one, so the last one wins.
                            CI.Organizer = new SingleRecipientType();
                            CI.Organizer.Item = attendee.Mailbox;
                            CI.Organizer.Item.MailboxType = MailboxTypeType.Mailbox;
                            break;
                        case AttendeeTypeEnum.Resources:
                            resourcesList.Add(attendee);
                            break;
                        // Any attendee type other than Optional, Organizer or Resources ends up in
                        // the required list.
                        default: //include AttendeeTypeEnum.Required case                            
                            requiredList.Add(attendee);
                            break;
                    }
                }
                
                // Empty lists are not assigned, so the matching property stays null instead of
                // holding an empty array.
                if (requiredList.Count > 0)
                {
                    CI.RequiredAttendees = requiredList.ToArray();
                }
                if (optionalList.Count > 0)
                {
                    CI.OptionalAttendees = optionalList.ToArray();
                }
                if (resourcesList.Count > 0)
                {
                    CI.Resources = resourcesList.ToArray();
                }
            }

            // Recurrence parsing is delegated to the shared recurrence parser, which reads the
            // Recurrence child of the same node.
            CI.Recurrence = m_recurrenceParser.CreateAppointmentRecurrence("Recurrence", m_node);

            //from is exchange extended property
            XmlNode fromEmailAddressNode = m_node.SelectSingleNode("From/EmailAddress");
            if (fromEmailAddressNode != null)
            {
                EmailAddressType email = GetEmailAddress(fromEmailAddressNode);
                if (email != null) {
                    // The sender's address and display name are stored as two untyped string
                    // extended properties, with ids parsed from hex, "C1A" giving 3098 and "42"
                    // giving 66.
                    extendedPropsList.Add(CreateExtendedProperty(Convert.ToInt32("C1A", 16), MapiPropertyTypeType.String, email.EmailAddress));
                    extendedPropsList.Add(CreateExtendedProperty(Convert.ToInt32("42", 16), MapiPropertyTypeType.String, email.Name));
                }
            }

            
            // Passed by ref so the helper works on the same item the caller gave in.
            AddExtendedPropsToItem(ref item, extendedPropsList);

            return ParserError.OK;
        }

        /// <summary>
        /// Builds a new element in m_XmlDoc and returns it without attaching it; the caller decides
        /// where to insert it. The item must be a CalendarItemType.
        /// </summary>
        public override XmlNode GetXml(ItemType item)
        {
            CalendarItemType CI = item as CalendarItemType;
            XmlNode appNode = m_XmlDoc.CreateElement(m_parserTag);
            if (CI.CalendarItemType1Specified)
            {
                XmlNode calendarItemType1 = appNode.AppendChild(m_XmlDoc.CreateElement("CalendarItemType1"));
                calendarItemType1.InnerText = CI.CalendarItemType1.ToString();
            }
            if (CI.ConferenceTypeSpecified)
            {
                XmlNode conferenceType = appNode.AppendChild(m_XmlDoc.CreateElement("ConferenceType"));
                conferenceType.InnerText = CI.ConferenceType.ToString();
            }
            if (CI.StartSpecified)
            {
                XmlNode start = appNode.AppendChild(m_XmlDoc.CreateElement("Start"));
                // Start and End are written with the German culture, the format read by
                // GetProperties.
                start.InnerText = CI.Start.ToString(new CultureInfo("de-DE", false));
            }
            if (CI.EndSpecified)
            {
                XmlNode end = appNode.AppendChild(m_XmlDoc.CreateElement("End"));
                end.InnerText = CI.End.ToString(new CultureInfo("de-DE", false));
            }
            if (CI.IsAllDayEventSpecified)
            {
                XmlNode isAllDayEvent = appNode.AppendChild(m_XmlDoc.CreateElement("IsAllDayEvent"));
                // Booleans are written as "1" or "0", which is the form GetProperties reads back
                // as true and false.
                isAllDayEvent.InnerText = Convert.ToInt32(CI.IsAllDayEvent).ToString();
            }
            if (CI.IsOnlineMeetingSpecified)
            {
                XmlNode isOnlineMeeting = appNode.AppendChild(m_XmlDoc.CreateElement("IsOnlineMeeting"));
                isOnlineMeeting.InnerText = Convert.ToInt32(CI.IsOnlineMeeting).ToString();
            }
            if (CI.LegacyFreeBusyStatusSpecified)
            {
                XmlNode legacyFreeBusyStatus = appNode.AppendChild(m_XmlDoc.CreateElement("LegacyFreeBusyStatus"));
                legacyFreeBusyStatus.InnerText = CI.LegacyFreeBusyStatus.ToString();
            }
            if (CI.Location != null)
            {
                XmlNode location = appNode.AppendChild(m_XmlDoc.CreateElement("Location"));
                location.InnerText = CI.Location;
            }

            // Unlike in GetProperties, the time zone is written whenever it is present, with no
            // check on the server version.
            if (CI.MeetingTimeZone != null)
            {
                XmlNode meetingTimeZoneNode = appNode.AppendChild(m_XmlDoc.CreateElement("MeetingTimeZone"));
                XmlNode meetingTimeZone_BaseOffset = meetingTimeZoneNode.AppendChild(m_XmlDoc.CreateElement("BaseOffset"));
                meetingTimeZone_BaseOffset.InnerText = CI.MeetingTimeZone.BaseOffset;
                XmlNode meetingTimeZone_TimeZoneName = meetingTimeZoneNode.AppendChild(m_XmlDoc.CreateElement("TimeZoneName"));
                meetingTimeZone_TimeZoneName.InnerText = CI.MeetingTimeZone.TimeZoneName;
            }
            if (CI.MyResponseTypeSpecified)
            {
                XmlNode myResponseType = appNode.AppendChild(m_XmlDoc.CreateElement("MyResponseType"));
                myResponseType.InnerText = CI.MyResponseType.ToString();
            }
            if (CI.NetShowUrl != null)
            {
                XmlNode showUrl = appNode.AppendChild(m_XmlDoc.CreateElement("NetShowUrl"));
                showUrl.InnerText = CI.NetShowUrl;
            }
            if (CI.RequiredAttendees != null)
            {
                // Only the required attendees are written here, each as one child of a single
                // Attendees element built by GetEmailAdressXml; no AttendeeType child is added.
                if (CI.RequiredAttendees.Length > 0) 
                {
                    XmlNode requiredAttendees = appNode.AppendChild(m_XmlDoc.CreateElement("Attendees"));
                    foreach (AttendeeType att in CI.RequiredAttendees)
                    {
                        requiredAttendees.AppendChild(GetEmailAdressXml(att.Mailbox));
                    }
                }
            }
            if (CI.Recurrence != null)
            {
                // The recurrence parser builds its own element from the whole item, which is
                // appended last.
                appNode.AppendChild(m_recurrenceParser.GetXml(item));
            }
            return appNode;
        }
    }
}
