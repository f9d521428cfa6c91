/*
 * Converts between a Task XML element and a TaskType in both directions, as the contact parser
 * does, adding number, flag, status and list fields and a recurrence that m_recurrenceParser
 * handles. GetProperties fills an item from m_node, and GetXml builds a new, unattached element
 * with m_XmlDoc. Percentages use the invariant culture and dates the fixed de-DE culture, the same
 * on both sides, so written text parses again. Lists go through GetList and AddList, and every
 * string goes through AddText.
 */
using System;
using System.Globalization;
using System.Xml;
using eswrapper.ExchangeWebServices;

namespace eswrapper.xmlparser
{
    /// <summary>
    /// Maps a Task XML node to a TaskType of class IPM.Task and back: owner, dates (de-DE, like the
    /// appointment parser's), status, work, completion, companies, contacts and the task's
    /// recurrence. Booleans travel as 1 or 0. Only elements present in the XML, or values set on
    /// the item, are carried.
    /// </summary>
    class XmlTaskParser : XmlParserWithRecurrence
    {
        /// <summary>
        /// False ignores user regional overrides, so the date layout is fixed on every machine.
        /// </summary>
        private static readonly CultureInfo DateCulture = new CultureInfo("de-DE", false);

        public XmlTaskParser(XmlNode node = null, ExchangeVersionType ver = ExchangeVersionType.Exchange2013)
        {
            SetNode(node);
            m_parserType = ItemTypesEnum.Task;
            m_parserTag = XmlTags.Task;
            m_classType = "IPM.Task";
            verES = ver;
        }

        /// <summary>
        /// Requires a TaskType, as the factory creates for Task.
        /// </summary>
        public override ParserError GetProperties(ref ItemType item)
        {
            if (m_node == null)
                return ParserError.NoNode;

            // Any other ItemType makes task null, and the next line throws NullReferenceException.
            TaskType task = item as TaskType;
            task.ItemClass = m_classType;

            // One variable serves every optional field; each branch reads it only when its own
            // call reported success.
            string value = null;
            task.Owner = TryToGetNodeValue(XmlTags.Owner, m_node);
            task.BillingInformation = TryToGetNodeValue(XmlTags.BillingInformation, m_node);
            task.Mileage = TryToGetNodeValue(XmlTags.Mileage, m_node);

            if (TryToGetNodeValue(ref value, XmlTags.ActualWork, m_node))
            {
                // Convert.ToInt32 throws FormatException on non-integer text, and the fields
                // already assigned stay on the item.
                task.ActualWork = Convert.ToInt32(value);
                task.ActualWorkSpecified = true;
            }
            if (TryToGetNodeValue(ref value, XmlTags.TotalWork, m_node))
            {
                task.TotalWork = Convert.ToInt32(value);
                task.TotalWorkSpecified = true;
            }
            if (TryToGetNodeValue(ref value, XmlTags.PercentComplete, m_node))
            {
                // The invariant culture makes "37.5" read as 37.5 on any machine, where a culture
                // with a decimal comma would read it differently.
                task.PercentComplete = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                task.PercentCompleteSpecified = true;
            }
            if (TryToGetNodeValue(ref value, XmlTags.IsTeamTask, m_node))
            {
                // Only the exact text "1" means true; "0", "true" or any other text gives false,
                // and GetXml writes 1 or 0 back.
                task.IsTeamTask = value == "1";
                task.IsTeamTaskSpecified = true;
            }
            if (TryToGetNodeValue(ref value, XmlTags.Status, m_node))
            {
                // The text is matched to a TaskStatusType member by name, the same name that
                // Status.ToString writes.
                task.Status = GetEnumByName<TaskStatusType>(value);
                task.StatusSpecified = true;
            }
            if (TryToGetNodeValue(ref value, XmlTags.StartDate, m_node))
            {
                task.StartDate = DateTime.Parse(value, DateCulture);
                task.StartDateSpecified = true;
            }
            if (TryToGetNodeValue(ref value, XmlTags.DueDate, m_node))
            {
                task.DueDate = DateTime.Parse(value, DateCulture);
                task.DueDateSpecified = true;
            }
            if (TryToGetNodeValue(ref value, XmlTags.CompleteDate, m_node))
            {
                task.CompleteDate = DateTime.Parse(value, DateCulture);
                task.CompleteDateSpecified = true;
            }
            if (TryToGetNodeValue(ref value, XmlTags.AssignedTime, m_node))
            {
                task.AssignedTime = DateTime.Parse(value, DateCulture);
                task.AssignedTimeSpecified = true;
            }

            // Unlike the contact parser's companies, these are always assigned, so a node without
            // the list sets them to null. The Contact tag here is plain text under Contacts, not a
            // nested contact item.
            task.Companies = GetList(XmlTags.Companies + "/" + XmlTags.Company);
            task.Contacts = GetList(XmlTags.Contacts + "/" + XmlTags.Contact);

            // Always assigned, so whatever CreateTaskRecurrence returns replaces any recurrence
            // already on the item.
            task.Recurrence = m_recurrenceParser.CreateTaskRecurrence(XmlTags.Recurrence, m_node);

            return ParserError.OK;
        }

        public override XmlNode GetXml(ItemType item)
        {
            TaskType task = item as TaskType;
            XmlNode root = m_XmlDoc.CreateElement(m_parserTag);

            AddText(root, XmlTags.Owner, task.Owner);
            AddText(root, XmlTags.BillingInformation, task.BillingInformation);
            AddText(root, XmlTags.Mileage, task.Mileage);
            // Flags decide which values exist, since unset numbers and dates still hold defaults
            // that would otherwise be written.
            if (task.ActualWorkSpecified)
                AddText(root, XmlTags.ActualWork, task.ActualWork.ToString());
            if (task.TotalWorkSpecified)
                AddText(root, XmlTags.TotalWork, task.TotalWork.ToString());
            if (task.PercentCompleteSpecified)
                AddText(root, XmlTags.PercentComplete, task.PercentComplete.ToString(CultureInfo.InvariantCulture));
            if (task.IsTeamTaskSpecified)
                AddText(root, XmlTags.IsTeamTask, Convert.ToInt32(task.IsTeamTask).ToString());
            if (task.StatusSpecified)
                AddText(root, XmlTags.Status, task.Status.ToString());
            if (task.StartDateSpecified)
                AddText(root, XmlTags.StartDate, task.StartDate.ToString(DateCulture));
            if (task.DueDateSpecified)
                AddText(root, XmlTags.DueDate, task.DueDate.ToString(DateCulture));
            if (task.CompleteDateSpecified)
                AddText(root, XmlTags.CompleteDate, task.CompleteDate.ToString(DateCulture));
            if (task.AssignedTimeSpecified)
                AddText(root, XmlTags.AssignedTime, task.AssignedTime.ToString(DateCulture));

            AddList(root, XmlTags.Companies, XmlTags.Company, task.Companies);
            AddList(root, XmlTags.Contacts, XmlTags.Contact, task.Contacts);

            // The recurrence parser gets the whole item, and its element goes last, after the
            // lists.
            if (task.Recurrence != null)
                root.AppendChild(m_recurrenceParser.GetXml(item));

            return root;
        }

        private string[] GetList(string xmlPath)
        {
            XmlNodeList nodes = m_node.SelectNodes(xmlPath);
            // Returns null rather than an empty array, so the item's field is null when the list
            // is absent.
            if (nodes.Count == 0)
                return null;

            var values = new string[nodes.Count];
            for (int i = 0; i < nodes.Count; ++i)
                values[i] = nodes[i].InnerText;
            return values;
        }

        private void AddList(XmlNode parent, string listTag, string tag, string[] values)
        {
            // Null and empty arrays both produce no wrapper, which GetList reads back as null.
            if (values == null || values.Length == 0)
                return;

            XmlNode list = parent.AppendChild(m_XmlDoc.CreateElement(listTag));
            foreach (string value in values)
                AddText(list, tag, value);
        }

        private void AddText(XmlNode parent, string tag, string value)
        {
            if (value == null)
                return;
            // AppendChild returns the new child, so the value lands as text inside it. Null values
            // produce no element and empty strings an empty one.
            parent.AppendChild(m_XmlDoc.CreateElement(tag)).InnerText = value;
        }
    }
}
