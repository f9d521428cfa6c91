// Stands in for ISCSI.dll (its earlier API, namespace ISCSI): a target server given its targets,
// port and log file up front. It runs as ISCSI.Server.ISCSIServer does: it takes the port but
// serves no iSCSI sessions.
using System.Collections.Generic;

namespace ISCSI
{
    public class ISCSIServer
    {
        private readonly Server.ISCSIServer server = new Server.ISCSIServer();
        private readonly int port;

        /// <summary>
        /// logFilePath empty: no log is written.
        /// </summary>
        public ISCSIServer(List<ISCSITarget> targets, int port, string logFilePath)
        {
            foreach (var target in targets)
            {
                server.AddTarget(new Server.ISCSITarget(target.TargetName, target.Disks));
            }
            this.port = port;
        }

        public void Start()
        {
            server.Start(port);
        }

        public void Stop()
        {
            server.Stop();
        }
    }
}
