using System.Collections.Generic;

namespace Lannoto.Common.Core
{
    /// <summary>
    /// Used to pass pairs through a channel. The channel is responsible for communicating enough information 
    /// (e.g. type of message) that the other side knows to process a message of this type.
    /// </summary>
    public interface IPropertyProvider
    {
        /// <summary>
        /// An implementation will use any standard escaping mechanisms provided by the protocol.
        /// </summary>
        /// <param name="pairs">Semicolon delimited key value pairs, has/can be escaped with the protocol</param>
        void SetProperties(IDictionary<string, string> pairs);

        /// <summary>
        /// Returns the pairs that SetProperties accepts, in the same unescaped form.
        /// </summary>
        IDictionary<string, string> GetProperties();
    }
}
