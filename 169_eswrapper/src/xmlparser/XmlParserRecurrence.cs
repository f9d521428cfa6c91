/*
 * Converts Exchange recurrence data in both directions between web-service objects and a flat XML
 * form. GetXml takes a task or calendar item and builds a Recurrence element that holds a Pattern
 * element and a Range element. The concrete pattern class decides the RecurrenceType text, the
 * IsRegenerating flag and which fields are written. The Create methods read the same shape back,
 * mapping the text names through PatternType and EndType and parsing dates with the same de-DE
 * culture they were written with. Tasks can come back with regenerating patterns, but appointments
 * are read through CreateSimplePattern only, so their IsRegenerating flag is never consulted.
 */
using System;
using System.Xml;
using eswrapper.ExchangeWebServices;
using System.Globalization;

namespace eswrapper.xmlparser
{
	#region recurrence XML parser
	internal class XmlParserRecurrence : BaseXmlParser
	{
		/// <summary>
		/// Names written as the RecurrenceType text. GetPatternType maps the text back, and None
		/// stands for absent or unrecognized text, which makes both pattern readers return null.
		/// </summary>
		private enum PatternType : int
		{
			Yearly = 0,
			Monthly = 1,
			Weekly = 2,
			Daily = 3,
			None = 4
		}
		/// <summary>
		/// Names written as the EndType text of a range. GetRecurrenceRangeXml never writes NoEnd,
		/// so a range with no EndType element reads back as NoEnd.
		/// </summary>
		private enum EndType : int
		{
			NoEnd = 0,
			Occurrences = 1,
			EndBy = 2
		}

		public XmlParserRecurrence()
			: base()
		{

		}

		/// <summary>
		/// create object of RecurrenceType from XML node with specific xpath
		/// </summary>
		/// <param name="xmlPath">xpath to xmlnode</param>
		/// <param name="node">XmlNode</param>
		/// <returns>RecurrenceType or null</returns>
		public RecurrenceType CreateAppointmentRecurrence(string xmlPath, XmlNode node)
		{
			// node must not be null. SelectSingleNode returns null when the path matches nothing,
			// and the overload below turns that into a null result.
			return CreateAppointmentRecurrence(node.SelectSingleNode(xmlPath));
		}

		/// <summary>
		/// create object of RecurrenceType from XML node
		/// </summary>
		/// <param name="node">XmlNode</param>
		/// <returns>RecurrenceType or null</returns>
		public RecurrenceType CreateAppointmentRecurrence(XmlNode node)
		{
			if (node == null)
				return null;

			RecurrenceType rec = new RecurrenceType();
			// The pattern is read with CreateSimplePattern, so an IsRegenerating flag in the XML
			// has no effect here and no regenerating pattern can result.
			rec.Item = CreateSimplePattern(node.SelectSingleNode("Pattern"));
			rec.Item1 = CreateRecurrenceRange(node.SelectSingleNode("Range"));

			return rec;
		}

		/// <summary>
		/// create object of TaskType from XML node with specific xpath
		/// </summary>
		/// <param name="xmlPath">xpath of xmlnode</param>
		/// <param name="node"></param>
		/// <returns>TaskType or null</returns>
		public TaskRecurrenceType CreateTaskRecurrence(string xmlPath, XmlNode node)
		{
			return CreateTaskRecurrence(node.SelectSingleNode(xmlPath));
		}

		/// <summary>
		/// create object of TaskType from XML node
		/// </summary>
		/// <param name="node"></param>
		/// <returns>TaskType or null</returns>
		public TaskRecurrenceType CreateTaskRecurrence(XmlNode node)
		{
			if (node == null)
				return null;

			TaskRecurrenceType rec = new TaskRecurrenceType();
			// Tasks go through CreateRecurrencePattern, which uses the IsRegenerating text to
			// choose between a regenerating pattern and a simple one.
			rec.Item = CreateRecurrencePattern(node.SelectSingleNode("Pattern"));
			rec.Item1 = CreateRecurrenceRange(node.SelectSingleNode("Range"));

			return rec;
		}

		#region GetXml override
		public override XmlNode GetXml(ItemType item)
		{
			XmlNode xmlRecurrence = null;

			// Items of any other type give null. Items whose Recurrence is null also give null,
			// not an empty element.
			if (item is TaskType)
				xmlRecurrence = GetTaskRecurrenceXml(item as TaskType);
			else if (item is CalendarItemType)
				xmlRecurrence = GetRecurrenceXml(item as CalendarItemType);
			else
				return null;

			return xmlRecurrence;
		}

		/// <summary>
		/// Create XML presentation of recurrence pattern for TaskType
		/// </summary>
		/// <param name="item">Exchange item</param>
		/// <returns>XmlNode with <Recurence> tag</returns>
		private XmlNode GetTaskRecurrenceXml(TaskType item)
		{
			if (item.Recurrence == null)
				return null;

			XmlNode xmlrec = m_XmlDoc.CreateElement("Recurrence");
			TaskRecurrenceType rec = item.Recurrence;

			// Pattern is appended before Range. The readers find both by element name, so this
			// order is not needed to read them back.
			xmlrec.AppendChild(GetRecurrencePatternXml(rec.Item));
			xmlrec.AppendChild(GetRecurrenceRangeXml(rec.Item1));


			return xmlrec;
		}

		/// <summary>
		/// Create XML presentation of recurrence pattern for AppointmentType
		/// </summary>
		/// <param name="item">Exchange item</param>
		/// <returns>XmlNode with <Recurence> tag</returns>
		private XmlNode GetRecurrenceXml(CalendarItemType item)
		{
			if (item.Recurrence == null)
				return null;

			XmlNode xmlrec = m_XmlDoc.CreateElement("Recurrence");
			RecurrenceType rec = item.Recurrence;

			xmlrec.AppendChild(GetRecurrencePatternXml(rec.Item));
			xmlrec.AppendChild(GetRecurrenceRangeXml(rec.Item1));

			return xmlrec;
		}

		/// <summary>
		/// Create XML presentation of RecurrencePatternType
		/// </summary>
		/// <param name="pattern">recurrence pattern</param>
		/// <returns>XmlNode with <Pattern></returns>
		private XmlNode GetRecurrencePatternXml(RecurrencePatternBaseType pattern)
		{
			XmlNode xmlpattern = m_XmlDoc.CreateElement("Pattern");
			// AppendChild returns the appended node, so xmltype and xmlregen are already in place
			// when the branches below fill in their text.
			XmlNode xmltype = xmlpattern.AppendChild(m_XmlDoc.CreateElement("RecurrenceType"));
			XmlNode xmlregen = xmlpattern.AppendChild(m_XmlDoc.CreateElement("IsRegenerating"));
			// The non-regenerating branches leave this at 0. Only the four regenerating branches
			// set it to 1, which is the exact text CreateRecurrencePattern checks for.
			xmlregen.InnerText = "0"; //default value

			// A null pattern, or one of a class not tested below, gives a Pattern whose
			// RecurrenceType text is empty. GetPatternType reads that back as None.
			XmlNode node = null;
			if (pattern is AbsoluteYearlyRecurrencePatternType)
			{
				// Absolute yearly writes DayOfMonth but no Interval. CreateSimplePattern builds
				// the absolute yearly class again only when DayOfMonth reads as non-zero.
				xmltype.InnerText = PatternType.Yearly.ToString();
				AbsoluteYearlyRecurrencePatternType absyeartype = pattern as AbsoluteYearlyRecurrencePatternType;

				node = xmlpattern.AppendChild(m_XmlDoc.CreateElement("DayOfMonth"));
				node.InnerText = absyeartype.DayOfMonth.ToString();
				node = xmlpattern.AppendChild(m_XmlDoc.CreateElement("Month"));
				node.InnerText = absyeartype.Month.ToString();
			}
			else if (pattern is AbsoluteMonthlyRecurrencePatternType)
			{
				xmltype.InnerText = PatternType.Monthly.ToString();
				AbsoluteMonthlyRecurrencePatternType absmonthtype = pattern as AbsoluteMonthlyRecurrencePatternType;

				node = xmlpattern.AppendChild(m_XmlDoc.CreateElement("DayOfMonth"));
				node.InnerText = absmonthtype.DayOfMonth.ToString();
				node = xmlpattern.AppendChild(m_XmlDoc.CreateElement("Interval"));
				node.InnerText = absmonthtype.Interval.ToString();
			}
			else if (pattern is RelativeYearlyRecurrencePatternType)
			{
				// Relative yearly writes no DayOfMonth, so the reader sees 0 and builds the
				// relative class. Its DaysOfWeek string goes into Days, which the reader uses when
				// there is no DayOfWeek element.
				xmltype.InnerText = PatternType.Yearly.ToString();
				RelativeYearlyRecurrencePatternType relyeartype = pattern as RelativeYearlyRecurrencePatternType;

				node = xmlpattern.AppendChild(m_XmlDoc.CreateElement("DayOfWeekIndex"));
				node.InnerText = relyeartype.DayOfWeekIndex.ToString();
				node = xmlpattern.AppendChild(m_XmlDoc.CreateElement("Days"));
				node.InnerText = relyeartype.DaysOfWeek;
				node = xmlpattern.AppendChild(m_XmlDoc.CreateElement("Month"));
				node.InnerText = relyeartype.Month.ToString();
			}
			else if (pattern is RelativeMonthlyRecurrencePatternType)
			{
				xmltype.InnerText = PatternType.Monthly.ToString();
				RelativeMonthlyRecurrencePatternType relmonthtype = pattern as RelativeMonthlyRecurrencePatternType;

				node = xmlpattern.AppendChild(m_XmlDoc.CreateElement("DayOfWeekIndex"));
				node.InnerText = relmonthtype.DayOfWeekIndex.ToString();
				// Unlike the yearly case, relative monthly writes the enum name under DayOfWeek.
				// CreateSimplePattern matches that text against the DayOfWeekType names.
				node = xmlpattern.AppendChild(m_XmlDoc.CreateElement("DayOfWeek"));
				node.InnerText = relmonthtype.DaysOfWeek.ToString();
				node = xmlpattern.AppendChild(m_XmlDoc.CreateElement("Interval"));
				node.InnerText = relmonthtype.Interval.ToString();
			}
			else if (pattern is DailyRecurrencePatternType)
			{
				xmltype.InnerText = PatternType.Daily.ToString();
				DailyRecurrencePatternType daytype = pattern as DailyRecurrencePatternType;

				node = xmlpattern.AppendChild(m_XmlDoc.CreateElement("Interval"));
				node.InnerText = daytype.Interval.ToString();
			}
			else if (pattern is WeeklyRecurrencePatternType)
			{
				xmltype.InnerText = PatternType.Weekly.ToString();
				WeeklyRecurrencePatternType weektype = pattern as WeeklyRecurrencePatternType;

				// Weekly DaysOfWeek is already a string and goes into Days unchanged. The reader
				// takes the Days text whole when Days has no Day children.
				node = xmlpattern.AppendChild(m_XmlDoc.CreateElement("Days"));
				node.InnerText = weektype.DaysOfWeek;
				node = xmlpattern.AppendChild(m_XmlDoc.CreateElement("Interval"));
				node.InnerText = weektype.Interval.ToString();
			}
			// regenerating pattern
			else if (pattern is YearlyRegeneratingPatternType)
			{
				// Regenerating patterns carry only an Interval. The flag 1 sends a task back
				// through CreateRegenPattern when it is read.
				xmlregen.InnerText = "1";
				xmltype.InnerText = PatternType.Yearly.ToString();
				YearlyRegeneratingPatternType regtype = pattern as YearlyRegeneratingPatternType;

				node = xmlpattern.AppendChild(m_XmlDoc.CreateElement("Interval"));
				node.InnerText = regtype.Interval.ToString();
			}
			else if (pattern is MonthlyRegeneratingPatternType)
			{
				xmlregen.InnerText = "1";
				xmltype.InnerText = PatternType.Monthly.ToString();
				MonthlyRegeneratingPatternType regtype = pattern as MonthlyRegeneratingPatternType;

				node = xmlpattern.AppendChild(m_XmlDoc.CreateElement("Interval"));
				node.InnerText = regtype.Interval.ToString();
			}
			else if (pattern is WeeklyRegeneratingPatternType)
			{
				xmlregen.InnerText = "1";
				xmltype.InnerText = PatternType.Weekly.ToString();
				WeeklyRegeneratingPatternType regtype = pattern as WeeklyRegeneratingPatternType;

				node = xmlpattern.AppendChild(m_XmlDoc.CreateElement("Interval"));
				node.InnerText = regtype.Interval.ToString();
			}
			else if (pattern is DailyRegeneratingPatternType)
			{
				xmlregen.InnerText = "1";
				xmltype.InnerText = PatternType.Daily.ToString();
				DailyRegeneratingPatternType regtype = pattern as DailyRegeneratingPatternType;

				node = xmlpattern.AppendChild(m_XmlDoc.CreateElement("Interval"));
				node.InnerText = regtype.Interval.ToString();
			}

			return xmlpattern;
		}

		/// <summary>
		/// Create XML presentation of RecurrenceRangeType
		/// </summary>
		/// <param name="range">recurrence range</param>
		/// <returns>XmlNode with <Range></returns>
		private XmlNode GetRecurrenceRangeXml(RecurrenceRangeBaseType range)
		{
			XmlNode xmlrange = m_XmlDoc.CreateElement("Range");
			XmlNode node = null;

			// StartDate is always written. EndType is written only for numbered and end-date
			// ranges, so any other range reads back as NoEnd.
			node = xmlrange.AppendChild(m_XmlDoc.CreateElement("StartDate"));
			// Written with de-DE rules, the same rules CreateRecurrenceRange parses with.
			node.InnerText = range.StartDate.ToString(new CultureInfo("de-DE", false));

			if (range is NumberedRecurrenceRangeType)
			{
				NumberedRecurrenceRangeType numrange = range as NumberedRecurrenceRangeType;
				node = xmlrange.AppendChild(m_XmlDoc.CreateElement("EndType"));
				node.InnerText = EndType.Occurrences.ToString();
				node = xmlrange.AppendChild(m_XmlDoc.CreateElement("NumberOfOccurrences"));
				node.InnerText = numrange.NumberOfOccurrences.ToString();
			}
			else if (range is EndDateRecurrenceRangeType)
			{
				EndDateRecurrenceRangeType enddaterange = range as EndDateRecurrenceRangeType;

				node = xmlrange.AppendChild(m_XmlDoc.CreateElement("EndType"));
				node.InnerText = EndType.EndBy.ToString();
				node = xmlrange.AppendChild(m_XmlDoc.CreateElement("EndDate"));
				// This uses the same culture as StartDate, so CreateRecurrenceRange can parse the
				// value back.
				node.InnerText = enddaterange.EndDate.ToString(new CultureInfo("de-DE", false));
			}

			return xmlrange;
		}
		#endregion

		/// <summary>
		/// Create recurrence pattern
		/// </summary>
		/// <param name="node">XmlNode <Pattern></param>
		/// <returns>RecurrencePatternBaseType or null</returns>
		private RecurrencePatternBaseType CreateRecurrencePattern(XmlNode node)
		{
			// Only the exact text 1 counts as regenerating. Any other text, such as 0 or true,
			// gives a simple pattern.
			bool isRegenerating = GetNodeValueIfExist("IsRegenerating", node, "0") == "1" ? true : false;
			if (isRegenerating)
				return CreateRegenPattern(node);

			return CreateSimplePattern(node);
		}

		/// <summary>
		/// create recurrence range
		/// </summary>
		/// <param name="node">XmlNode <Range></param>
		/// <returns>RecurrenceRangeBaseType</returns>
		private RecurrenceRangeBaseType CreateRecurrenceRange(XmlNode node)
		{
			// GetEndType maps unknown EndType text to NoEnd, the same result as the text NoEnd
			// itself.
			EndType end = GetEndType(GetNodeValueIfExist("EndType", node, "NoEnd"));

			// default value
			RecurrenceRangeBaseType range = new NoEndRecurrenceRangeType();
			// With no StartDate element the start is the current local time. The de-DE culture
			// with user overrides turned off fixes a day.month.year order, which matches what
			// GetRecurrenceRangeXml writes.
			DateTime ststart = DateTime.Now;
			XmlNode xmlstart = node.SelectSingleNode("StartDate");
			if (xmlstart != null)
				ststart = DateTime.Parse(xmlstart.InnerText, new CultureInfo("de-DE", false));

			// All three values are read up front, whatever the end type. Convert.ToInt32 turns a
			// null string into 0 and throws FormatException on non-numeric text.
			int numcount = Convert.ToInt32(GetNodeValueIfExist("NumberOfOccurrences", node, null));

			DateTime endby = DateTime.Now;
			XmlNode xmlend = node.SelectSingleNode("EndDate");
			if (xmlend != null)
				endby = DateTime.Parse(xmlend.InnerText, new CultureInfo("de-DE", false));

			switch (end)
			{
				case EndType.Occurrences:
					NumberedRecurrenceRangeType numrange = new NumberedRecurrenceRangeType();
					numrange.NumberOfOccurrences = numcount;
					numrange.StartDate = ststart;
					range = numrange;
					break;
				case EndType.EndBy:
					EndDateRecurrenceRangeType enddaterange = new EndDateRecurrenceRangeType();
					enddaterange.EndDate = endby;
					enddaterange.StartDate = ststart;
					range = enddaterange;
					break;
				// NoEnd keeps the NoEndRecurrenceRangeType created above and only gets its start
				// date. NumberOfOccurrences and EndDate are then ignored.
				default:
					range.StartDate = ststart;
					break;
			}

			return range;
		}

		/// <summary>
		/// Matches exactly and is case-sensitive, so lower-case yearly, for example, gives None.
		/// </summary>
		private PatternType GetPatternType(string type)
		{
			if (type == "Yearly")
				return PatternType.Yearly;
			else if (type == "Monthly")
				return PatternType.Monthly;
			else if (type == "Weekly")
				return PatternType.Weekly;
			else if (type == "Daily")
				return PatternType.Daily;
			else
				return PatternType.None;
		}

		private EndType GetEndType(string type)
		{
			if (type == "NoEnd")
				return EndType.NoEnd;
			else if (type == "Occurrences")
				return EndType.Occurrences;
			else if (type == "EndBy")
				return EndType.EndBy;
			else
				return EndType.NoEnd;
		}

		#region pattern creation
		private RecurrencePatternBaseType CreateRegenPattern(XmlNode node)
		{
			PatternType type = GetPatternType(GetNodeValueIfExist("RecurrenceType", node, null));
			int interval = Convert.ToInt32(GetNodeValueIfExist("Interval", node, "0"));

			// Daily is the starting object, so the Daily case only sets its Interval. The other
			// known types replace it with their own class.
			RegeneratingPatternBaseType regtype = new DailyRegeneratingPatternType();
			switch (type)
			{
				case PatternType.Yearly:
					regtype = new YearlyRegeneratingPatternType();
					regtype.Interval = interval;
					break;
				case PatternType.Monthly:
					regtype = new MonthlyRegeneratingPatternType();
					regtype.Interval = interval;
					break;
				case PatternType.Weekly:
					regtype = new WeeklyRegeneratingPatternType();
					regtype.Interval = interval;
					break;
				case PatternType.Daily:
					regtype.Interval = interval;
					break;
				// None gives null, which the caller stores as the task pattern.
				default:
					return null;
			}

			return regtype;
		}

		private RecurrencePatternBaseType CreateSimplePattern(XmlNode node)
		{
			PatternType type = GetPatternType(GetNodeValueIfExist("RecurrenceType", node, null));
			// Interval is read for every type, but only the monthly, weekly and daily patterns use
			// it.
			int interval = Convert.ToInt32(GetNodeValueIfExist("Interval", node, "0"));
			DayOfWeekType day = DayOfWeekType.Sunday;

			string days = "";
			// Days may be plain text or a list of Day children. With children, the loop walks
			// every child node of Days, not only the Day elements in dayList, adding each text
			// followed by a space. For example, Day elements Monday and Friday give Monday Friday
			// with a trailing space.
			XmlNode xmldays = node.SelectSingleNode("Days");
			if (xmldays != null)
			{
				XmlNodeList dayList = xmldays.SelectNodes("Day");
				if (dayList.Count > 0)
				{
					foreach (XmlNode nodeDay in xmldays)
					{
						days = days + nodeDay.InnerText + " ";
					}
				}
				else
				{
					days = xmldays.InnerText;
				}

			}

			// dayoftype keeps the raw text for the relative yearly case. day is the parsed value
			// used by relative monthly, and it stays Sunday when the text is missing or unmatched.
			string dayoftype = GetNodeValueIfExist("DayOfWeek", node, null);
			if (dayoftype == "Day")
				day = DayOfWeekType.Day;
			else if (dayoftype == "Friday")
				day = DayOfWeekType.Friday;
			else if (dayoftype == "Monday")
				day = DayOfWeekType.Monday;
			else if (dayoftype == "Saturday")
				day = DayOfWeekType.Saturday;
			else if (dayoftype == "Sunday")
				day = DayOfWeekType.Sunday;
			else if (dayoftype == "Thursday")
				day = DayOfWeekType.Thursday;
			else if (dayoftype == "Tuesday")
				day = DayOfWeekType.Tuesday;
			else if (dayoftype == "Wednesday")
				day = DayOfWeekType.Wednesday;
			else if (dayoftype == "Weekday")
				day = DayOfWeekType.Weekday;
			else if (dayoftype == "WeekendDay")
				day = DayOfWeekType.WeekendDay;

			// A DayOfMonth of 0, which is also the requested default, selects the relative yearly
			// or monthly class below. Any non-zero value selects the absolute class.
			int daymonth = Convert.ToInt32(GetNodeValueIfExist("DayOfMonth", node, "0"));
			DayOfWeekIndexType dayweek = DayOfWeekIndexType.First;
			string dayofweekindex = "";
			// When no DayOfWeekIndex value is obtained, the index stays First.
			if (TryToGetNodeValue(ref dayofweekindex, "DayOfWeekIndex", node))
				dayweek = GetEnumByName<DayOfWeekIndexType>(dayofweekindex);

			// Month stays January when the text is missing or empty, or matches no name exactly.
			MonthNamesType month = MonthNamesType.January;
			string monthofindex = GetNodeValueIfExist("Month", node, null);
			if (!String.IsNullOrEmpty(monthofindex))
			{
				if (monthofindex == "April")
					month = MonthNamesType.April;
				else if (monthofindex == "August")
					month = MonthNamesType.August;
				else if (monthofindex == "December")
					month = MonthNamesType.December;
				else if (monthofindex == "February")
					month = MonthNamesType.February;
				else if (monthofindex == "January")
					month = MonthNamesType.January;
				else if (monthofindex == "July")
					month = MonthNamesType.July;
				else if (monthofindex == "June")
					month = MonthNamesType.June;
				else if (monthofindex == "March")
					month = MonthNamesType.March;
				else if (monthofindex == "May")
					month = MonthNamesType.May;
				else if (monthofindex == "November")
					month = MonthNamesType.November;
				else if (monthofindex == "October")
					month = MonthNamesType.October;
				else if (monthofindex == "September")
					month = MonthNamesType.September;
			}

			// Only the yearly and monthly cases look at daymonth. Weekly uses Days and Interval,
			// daily uses only Interval, and None returns null.
			switch (type)
			{
				case PatternType.Yearly:
					if (daymonth == 0)
					{
						var relpat = new RelativeYearlyRecurrencePatternType();
						relpat.Month = month;
						// The relative yearly pattern takes the DayOfWeek text as read, not the
						// parsed day value, and takes the Days text when DayOfWeek is missing.
						relpat.DaysOfWeek = dayoftype != null ? dayoftype : days;
						relpat.DayOfWeekIndex = dayweek;
						return relpat;
					}
					else
					{
						var abspat = new AbsoluteYearlyRecurrencePatternType();
						abspat.Month = month;
						abspat.DayOfMonth = daymonth;
						return abspat;
					}
				case PatternType.Monthly:
					if (daymonth == 0)
					{
						var relpat = new RelativeMonthlyRecurrencePatternType();
						relpat.DaysOfWeek = day;
						relpat.DayOfWeekIndex = dayweek;
						relpat.Interval = interval;
						return relpat;
					}
					else
					{
						var abspat = new AbsoluteMonthlyRecurrencePatternType();
						abspat.DayOfMonth = daymonth;
						abspat.Interval = interval;
						return abspat;
					}
				case PatternType.Weekly:
					var weopat = new WeeklyRecurrencePatternType();
					weopat.Interval = interval;
					weopat.DaysOfWeek = days;
					return weopat;
				case PatternType.Daily:
					var dapat = new DailyRecurrencePatternType();
					dapat.Interval = interval;
					return dapat;
				default:
					return null;
			}
		}
		#endregion
	}
	#endregion
}
