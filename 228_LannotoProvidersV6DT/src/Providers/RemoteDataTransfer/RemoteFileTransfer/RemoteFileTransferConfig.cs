/*
 * Holds process-wide defaults for the file-transfer service: the listen address, the names and
 * ports of the control and binary endpoints, and a log provider. Each value is a static field
 * behind a plain get/set with no validation, so an assignment affects every later reader. Ports
 * are ushort, limiting them to 0–65535.
 */
using Lannoto.Contracts.Interfaces.Logging;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Lannoto.Providers.V6DT.Providers.RemoteDataTransfer.RemoteFileTransfer
{
    public static class RemoteFileTransferConfig
    {
        private static string wcfAddress = "0.0.0.0";
        private static string wcfBinaryEndpoint = "WanFileTransferDataV5";
        private static string wcfControlEndpoint = "WanFileTransferControlV5";
        private static ushort wcfBinaryPort = 35111;
        private static ushort wcfControlPort = 35110;

        public static string WCFAddress
        {
            get { return wcfAddress; }
            set { wcfAddress = value; }
        }

        public static string WCFBinaryEndpoint
        {
            get { return wcfBinaryEndpoint; }
            set { wcfBinaryEndpoint = value; }
        }

        public static string WCFControlEndpoint
        {
            get { return wcfControlEndpoint; }
            set { wcfControlEndpoint = value; }
        }

        public static ushort WCFBinaryPort
        {
            get { return wcfBinaryPort; }
            set { wcfBinaryPort = value; }
        }

        public static ushort WCFControlPort
        {
            get { return wcfControlPort; }
            set { wcfControlPort = value; }
        }

        public static ILogProvider LogProvider
        {
            get;
            set;
        }
    }
}
