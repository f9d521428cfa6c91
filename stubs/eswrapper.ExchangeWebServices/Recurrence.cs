// Stand-in for the Exchange Web Services bindings (eswrapper.ExchangeWebServices): the recurrence
// patterns and ranges of calendar items and tasks.
namespace eswrapper.ExchangeWebServices
{
    using System;
    using System.Xml.Serialization;

    [XmlType(Namespace = Ns.Types)]
    public class RecurrenceType
    {
        [XmlElement("AbsoluteMonthlyRecurrence", typeof(AbsoluteMonthlyRecurrencePatternType))]
        [XmlElement("AbsoluteYearlyRecurrence", typeof(AbsoluteYearlyRecurrencePatternType))]
        [XmlElement("DailyRecurrence", typeof(DailyRecurrencePatternType))]
        [XmlElement("RelativeMonthlyRecurrence", typeof(RelativeMonthlyRecurrencePatternType))]
        [XmlElement("RelativeYearlyRecurrence", typeof(RelativeYearlyRecurrencePatternType))]
        [XmlElement("WeeklyRecurrence", typeof(WeeklyRecurrencePatternType))]
        public RecurrencePatternBaseType Item;

        [XmlElement("EndDateRecurrence", typeof(EndDateRecurrenceRangeType))]
        [XmlElement("NoEndRecurrence", typeof(NoEndRecurrenceRangeType))]
        [XmlElement("NumberedRecurrence", typeof(NumberedRecurrenceRangeType))]
        public RecurrenceRangeBaseType Item1;
    }

    [XmlType(Namespace = Ns.Types)]
    public class TaskRecurrenceType
    {
        [XmlElement("AbsoluteMonthlyRecurrence", typeof(AbsoluteMonthlyRecurrencePatternType))]
        [XmlElement("AbsoluteYearlyRecurrence", typeof(AbsoluteYearlyRecurrencePatternType))]
        [XmlElement("DailyRecurrence", typeof(DailyRecurrencePatternType))]
        [XmlElement("DailyRegeneration", typeof(DailyRegeneratingPatternType))]
        [XmlElement("MonthlyRegeneration", typeof(MonthlyRegeneratingPatternType))]
        [XmlElement("RelativeMonthlyRecurrence", typeof(RelativeMonthlyRecurrencePatternType))]
        [XmlElement("RelativeYearlyRecurrence", typeof(RelativeYearlyRecurrencePatternType))]
        [XmlElement("WeeklyRecurrence", typeof(WeeklyRecurrencePatternType))]
        [XmlElement("WeeklyRegeneration", typeof(WeeklyRegeneratingPatternType))]
        [XmlElement("YearlyRegeneration", typeof(YearlyRegeneratingPatternType))]
        public RecurrencePatternBaseType Item;

        [XmlElement("EndDateRecurrence", typeof(EndDateRecurrenceRangeType))]
        [XmlElement("NoEndRecurrence", typeof(NoEndRecurrenceRangeType))]
        [XmlElement("NumberedRecurrence", typeof(NumberedRecurrenceRangeType))]
        public RecurrenceRangeBaseType Item1;
    }

    [XmlType(Namespace = Ns.Types)]
    public abstract class RecurrencePatternBaseType { }

    [XmlType(Namespace = Ns.Types)]
    public abstract class IntervalRecurrencePatternBaseType : RecurrencePatternBaseType
    {
        public int Interval;
    }

    [XmlType(Namespace = Ns.Types)]
    public class RelativeYearlyRecurrencePatternType : RecurrencePatternBaseType
    {
        public string DaysOfWeek;
        public DayOfWeekIndexType DayOfWeekIndex;
        public MonthNamesType Month;
    }

    [XmlType(Namespace = Ns.Types)]
    public class AbsoluteYearlyRecurrencePatternType : RecurrencePatternBaseType
    {
        public int DayOfMonth;
        public MonthNamesType Month;
    }

    [XmlType(Namespace = Ns.Types)]
    public class RelativeMonthlyRecurrencePatternType : IntervalRecurrencePatternBaseType
    {
        public DayOfWeekType DaysOfWeek;
        public DayOfWeekIndexType DayOfWeekIndex;
    }

    [XmlType(Namespace = Ns.Types)]
    public class AbsoluteMonthlyRecurrencePatternType : IntervalRecurrencePatternBaseType
    {
        public int DayOfMonth;
    }

    [XmlType(Namespace = Ns.Types)]
    public class WeeklyRecurrencePatternType : IntervalRecurrencePatternBaseType
    {
        public string DaysOfWeek;
    }

    [XmlType(Namespace = Ns.Types)]
    public class DailyRecurrencePatternType : IntervalRecurrencePatternBaseType { }

    [XmlType(Namespace = Ns.Types)]
    public abstract class RegeneratingPatternBaseType : IntervalRecurrencePatternBaseType { }

    [XmlType(Namespace = Ns.Types)]
    public class DailyRegeneratingPatternType : RegeneratingPatternBaseType { }

    [XmlType(Namespace = Ns.Types)]
    public class WeeklyRegeneratingPatternType : RegeneratingPatternBaseType { }

    [XmlType(Namespace = Ns.Types)]
    public class MonthlyRegeneratingPatternType : RegeneratingPatternBaseType { }

    [XmlType(Namespace = Ns.Types)]
    public class YearlyRegeneratingPatternType : RegeneratingPatternBaseType { }

    [XmlType(Namespace = Ns.Types)]
    public abstract class RecurrenceRangeBaseType
    {
        [XmlElement(DataType = "date")]
        public DateTime StartDate;
    }

    [XmlType(Namespace = Ns.Types)]
    public class NoEndRecurrenceRangeType : RecurrenceRangeBaseType { }

    [XmlType(Namespace = Ns.Types)]
    public class EndDateRecurrenceRangeType : RecurrenceRangeBaseType
    {
        [XmlElement(DataType = "date")]
        public DateTime EndDate;
    }

    [XmlType(Namespace = Ns.Types)]
    public class NumberedRecurrenceRangeType : RecurrenceRangeBaseType
    {
        public int NumberOfOccurrences;
    }
}
