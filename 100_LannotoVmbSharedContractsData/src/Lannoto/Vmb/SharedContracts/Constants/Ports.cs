using System;

namespace Lannoto.Vmb.SharedContracts.Constants
{
#pragma warning disable 618
    public class Ports
    {
        #region Allowed Range 36200 - 36220
        public const int V9DiskMountIscsiMinimumPort = 36200;
        public const int V9DiskMountIscsiMaximumPort = 36220;

        #endregion

        public class AOS
        {
            [Obsolete]
            public const int V6DataPort = 35115;

            [Obsolete]
            public const int V7DataPort = 35117;

            /// <summary>
            /// A const value is compiled into each caller, so changing a number here needs those
            /// callers rebuilt.
            /// </summary>
            public const int V9DataPort = 36000;
            public const int V9ControlPort = 36001;

            [Obsolete]
            public const int V7ControlPort = 35116;

            [Obsolete]
            public const int V7FileTransferControlPort = 35110;

            [Obsolete]
            public const int V7FileTransferDataPort = 35111;

            [Obsolete]
            public const int V7UiServicePort = 35118;

            [Obsolete]
            public const int V7UiServicePort2 = 35119;

            public const int V9UiServicePort = 36050;

            [Obsolete]
            public const int V7ReplicationPort = 35120;

            public const int V9UI = 36002;

            public const int V9ReplicationDataPort = 36100;
        }

        public class Agent
        {
            [Obsolete]
            public const int V7UIPort = 35112;

            public const int V9UIPort = 36013;

            [Obsolete]
            public const int V7AuthPort = 35221;

            public const int V9AuthPort = 36023;

            [Obsolete]
            public const int V7ManagementConsolePort = 35107;

            public const int V9ManagementConsolePort = 36014;

            public const int SystemPort = 36110;
        }

        /// <summary>
        /// Unlike the other groups these are static fields, not constants: any code can change them
        /// at run time, and readers get the current value rather than a compiled-in copy.
        /// </summary>
        public class BackupAgent
        {
            public static int V9DefaultPort = 36021;
            public static int V9DefaultPortN2 = 36022;
            // The VMware host ports that the QA console (165) gives a restore target: HTTPS control and file copy.
            public static int TcpControlPort443 = 443;
            public static int TcpTransferPortFileCopy902 = 902;
        }

        public class Rest
        {

            [Obsolete]
            public const int V7RestPort = 35113;

            public const int V9RestPort = 36015;
        }
    }
#pragma warning restore 618
}
