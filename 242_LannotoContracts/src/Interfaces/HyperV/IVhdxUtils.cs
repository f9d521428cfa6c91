/*
 * Declares one operation that takes a VHDX stream and a logger and returns another Stream for
 * callers to read.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.IO;
using Lannoto.Contracts.Interfaces.Logging;

// ReSharper disable once IdentifierTypo
namespace Lannoto.Contracts.Interfaces.HyperV
{
    public interface IVhdxUtils {

        Stream GetCleanVHDXStream(Stream vhdxStream, ILogProvider log);
    }
}
