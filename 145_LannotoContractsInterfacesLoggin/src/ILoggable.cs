/*
 * Lets an object append its own log text to a StringBuilder it is given.
 */
using System.Text;

namespace Lannoto.Contracts.Interfaces.Logging
{
    public interface ILoggable
    {
        void LogTo(StringBuilder builder);
    }
}
