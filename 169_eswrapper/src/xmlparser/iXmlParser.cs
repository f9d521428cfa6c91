/*
 * Interface for parsers that produce or fill Exchange ItemType objects.
 */
using eswrapper.ExchangeWebServices;

namespace eswrapper.xmlparser {
    interface iXmlParser {
        ItemType GetItem();
        /// <summary>
        /// Takes the item by ref and returns a ParserError status (OK or NoNode).
        /// </summary>
        ParserError GetProperties (ref ItemType item);
    }
}
