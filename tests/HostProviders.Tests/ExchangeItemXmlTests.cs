using System;
using System.Linq;
using System.Text;
using System.Xml;
using eswrapper.ExchangeWebServices;
using eswrapper.LZFU;
using eswrapper.xmlparser;
using Xunit;

namespace HostProviders.Tests
{
    /// <summary>
    /// The mail store reader's item XML (what an Exchange item is backed up and restored as): the
    /// RTF body travels as plain RTF in the XML and compressed (PR_RTF_COMPRESSED, 0x1009) on the
    /// item.
    /// </summary>
    public class ExchangeItemXmlTests
    {
        [Fact]
        public void ExportedTaskCarriesItsCompressedBodyAsRtf()
        {
            var task = new TaskType
            {
                ItemClass = "IPM.Task",
                Subject = "Quarterly report",
                Body = new BodyType { BodyType1 = BodyTypeType.Text, Value = "hello world" },
                Owner = "Anna",
                Status = TaskStatusType.InProgress,
                StatusSpecified = true,
                // As Exchange returns it: the tag in hex, the value base64.
                ExtendedProperty = new[]
                {
                    new ExtendedPropertyType
                    {
                        ExtendedFieldURI = new PathToExtendedFieldType { PropertyTag = "0x1009", PropertyType = MapiPropertyTypeType.Binary },
                        Item = Convert.ToBase64String(LzfuTests.HelloCompressed)
                    }
                }
            };

            var xml = new XmlDocument();
            xml.LoadXml(new XmlCreator().CreateXml(task, null));

            Assert.Equal("Task", xml.SelectSingleNode("/Item/ItemType").InnerText);
            var rtf = Convert.FromBase64String(xml.SelectSingleNode("/Item/CommonProps/Body/RtfBody").InnerText);
            Assert.Equal(LzfuTests.HelloRtf, Encoding.ASCII.GetString(rtf));
            Assert.Equal("Anna", xml.SelectSingleNode("/Item/Task/Owner").InnerText);
            Assert.Equal("InProgress", xml.SelectSingleNode("/Item/Task/Status").InnerText);
        }

        [Fact]
        public void RestoredTaskGetsItsRtfBodyCompressed()
        {
            string xml =
                "<Item><ItemType>Task</ItemType>" +
                "<CommonProps><Subject>Quarterly report</Subject>" +
                "<Body><PlainBody>hello world</PlainBody><RtfBody>" + Convert.ToBase64String(Encoding.ASCII.GetBytes(LzfuTests.HelloRtf)) + "</RtfBody></Body>" +
                "</CommonProps>" +
                "<Task><Owner>Anna</Owner><Status>Completed</Status><PercentComplete>100</PercentComplete>" +
                "<DueDate>03.04.2024 10:00:00</DueDate><Companies><Company>Lannoto</Company></Companies></Task>" +
                "</Item>";

            var item = new XmlItemParser(xml).GetItem();

            var task = Assert.IsType<TaskType>(item);
            Assert.Equal("IPM.Task", task.ItemClass);
            Assert.Equal("Anna", task.Owner);
            Assert.Equal(TaskStatusType.Completed, task.Status);
            Assert.Equal(100d, task.PercentComplete);
            Assert.Equal(new DateTime(2024, 4, 3, 10, 0, 0), task.DueDate);
            Assert.Equal(new[] { "Lannoto" }, task.Companies);

            var rtfProperty = task.ExtendedProperty.Single(p => p.ExtendedFieldURI.PropertyTag == "4105");
            var rtf = LZFu.decode(Convert.FromBase64String((string)rtfProperty.Item));
            Assert.Equal(LzfuTests.HelloRtf, Encoding.ASCII.GetString(rtf));
            Assert.Contains(task.ExtendedProperty, p => p.ExtendedFieldURI.PropertyTag == "3615" && (string)p.Item == "true");
        }

        [Fact]
        public void RestoredTaskKeepsItsNumberedRecurrenceRange()
        {
            var task = new TaskType
            {
                ItemClass = "IPM.Task",
                Subject = "Weekly report",
                Recurrence = new TaskRecurrenceType
                {
                    Item = new WeeklyRecurrencePatternType { Interval = 1, DaysOfWeek = "Monday" },
                    Item1 = new NumberedRecurrenceRangeType { StartDate = new DateTime(2024, 4, 1), NumberOfOccurrences = 5 }
                }
            };

            var item = new XmlItemParser(new XmlCreator().CreateXml(task, null)).GetItem();

            var range = Assert.IsType<NumberedRecurrenceRangeType>(Assert.IsType<TaskType>(item).Recurrence.Item1);
            Assert.Equal(5, range.NumberOfOccurrences);
            Assert.Equal(new DateTime(2024, 4, 1), range.StartDate);
        }
    }
}
