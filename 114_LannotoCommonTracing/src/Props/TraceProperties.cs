/*
 * Holds named trace properties and creates the dictionary only on first access to Properties, so
 * HasProperties stays false until then.
 */
using System;
using System.Collections.Generic;
using static System.FormattableString;

namespace Lannoto.Common.Tracing.Props
{
    public class TraceProperties : ITraceProperties
    {
        private IDictionary<string, object> properties;
        public bool HasProperties => properties != null;

        public IDictionary<string, object> Properties => properties ?? (properties = new Dictionary<string, object>());
    }
}
