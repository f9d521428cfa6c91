/*
 * Base for parsers of recurring items, giving each instance its own recurrence helper, created at
 * construction.
 */
using eswrapper.ExchangeWebServices;

namespace eswrapper.xmlparser
{
    abstract class XmlParserWithRecurrence : XmlParser
    {
        protected XmlParserRecurrence m_recurrenceParser;

        public XmlParserWithRecurrence() : base()
        {
            m_recurrenceParser = new XmlParserRecurrence();
        }
    }
}
