// Stands in for ISCSI.dll: the iSCSI target server. This one takes the port, so a clash with
// another listener shows as it would, but it serves no iSCSI sessions.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace ISCSI.Server
{
    public class ISCSIServer
    {
        private readonly List<ISCSITarget> targets = new List<ISCSITarget>();
        private readonly object sync = new object();
        private TcpListener listener;

        public void AddTarget(ISCSITarget target)
        {
            lock (sync)
            {
                targets.Add(target);
            }
        }

        public void AddTargets(List<ISCSITarget> targetsToAdd)
        {
            lock (sync)
            {
                targets.AddRange(targetsToAdd);
            }
        }

        /// <summary>
        /// Listens on the port on all addresses; throws when the port is taken or the server is
        /// already started.
        /// </summary>
        public void Start(int port)
        {
            lock (sync)
            {
                if (listener != null)
                {
                    throw new InvalidOperationException("Server is already started");
                }

                var newListener = new TcpListener(IPAddress.Any, port);
                newListener.Start();
                listener = newListener;
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                listener?.Stop();
                listener = null;
            }
        }
    }
}
