// Stand-in for a Proxmox VE host reached over SSH: an SSH server on 127.0.0.1 that accepts the password login of its model's host.json and answers the commands the Proxmox provider sends (see PveHost.cs).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Algorithms;
using Microsoft.DevTunnels.Ssh.Events;
using Microsoft.DevTunnels.Ssh.Messages;
using Microsoft.DevTunnels.Ssh.Tcp;

namespace ProxmoxHost
{
    /// <summary>
    /// Runs the host's SSH server. Usage: ProxmoxHost.exe &lt;model folder&gt;; the port, user and
    /// password come from the model's host.json.
    /// </summary>
    public sealed class Program : IDisposable
    {
        /// <summary>
        /// Serves PveHost over SSH on loopback, with a password matching host.json as the only
        /// login. Each exec request runs Host.Execute on its own task, with the channel stream as
        /// stdin and stdout. A signal or a closed channel cancels it through _running, and the
        /// channel then closes with the command's exit status.
        /// </summary>
        private readonly SshServer _server;
        private readonly ConcurrentDictionary<SshChannel, CancellationTokenSource> _running = new();
        public readonly PveHost Host;
        public readonly int Port;

        public Program(string modelFolder)
        {
            Host = new PveHost(modelFolder);
            var config = new SshSessionConfiguration();
            // Mono's framework has no elliptic-curve key exchange: the Diffie-Hellman groups remain.
            config.KeyExchangeAlgorithms.Clear();
            config.KeyExchangeAlgorithms.Add(SshAlgorithms.KeyExchange.DHGroup16Sha512);
            config.KeyExchangeAlgorithms.Add(SshAlgorithms.KeyExchange.DHGroup14Sha256);
            config.PublicKeyAlgorithms.Clear();
            config.PublicKeyAlgorithms.Add(new SshRsa(Rsa.RsaWithSha512, ((Rsa)SshAlgorithms.PublicKey.RsaWithSha512).HashAlgorithmName));
            config.PublicKeyAlgorithms.Add(new SshRsa(Rsa.RsaWithSha256, ((Rsa)SshAlgorithms.PublicKey.RsaWithSha256).HashAlgorithmName));
            _server = new SshServer(config, new TraceSource("ProxmoxHost"));
            // A new host key is made on every start, where a real host keeps one, so clients see a
            // changed key each run.
            _server.Credentials = new SshServerCredentials(new SshRsa.Key((Rsa.KeyPair)SshAlgorithms.PublicKey.RsaWithSha512.GenerateKeyPair()));
            _server.SessionAuthenticating += (_, e) =>
            {
                if (e.AuthenticationType == SshAuthenticationType.ClientPassword && e.Username == Host.User && e.Password == Host.Password)
                {
                    e.AuthenticationTask = Task.FromResult(new ClaimsPrincipal(new ClaimsIdentity("password")));
                }
            };
            _server.ChannelOpening += (_, e) =>
            {
                var channel = e.Channel;
                var stream = new SshStream(channel);
                channel.Request += (__, r) => OnRequest(channel, stream, r);
                channel.Closed += (__, ___) => { if (_running.TryRemove(channel, out var cts)) cts.Cancel(); };
            };
            Port = Host.Port;
            _ = _server.AcceptSessionsAsync(Port, IPAddress.Loopback);
        }

        private void OnRequest(SshChannel channel, SshStream stream, SshRequestEventArgs<ChannelRequestMessage> e)
        {
            if (e.RequestType == ChannelRequestTypes.Command)
            {
                string command = e.Request.ConvertTo<CommandRequestMessage>().Command;
                var cts = new CancellationTokenSource();
                _running[channel] = cts;
                e.IsAuthorized = true;
                e.ResponseContinuation = response => { _ = Task.Run(() => Run(channel, stream, command, cts)); return Task.CompletedTask; };
            }
            else if (e.RequestType == ChannelRequestTypes.Signal)
            {
                // A signal ends the command as a kill would: socat and dd stop, 128 + 15.
                if (_running.TryGetValue(channel, out var cts)) cts.Cancel();
                e.IsAuthorized = true;
            }
            else
            {
                // Shell and subsystem requests such as sftp are refused, where a real sshd accepts
                // them.
                e.IsAuthorized = e.RequestType is "env" or "pty-req";
            }
        }

        private async Task Run(SshChannel channel, SshStream stream, string command, CancellationTokenSource cts)
        {
            int status;
            // Error output goes only to commands.log, never to the client, where a real host sends
            // it on the channel's stderr stream.
            var stderr = new StringWriter();
            try
            {
                status = Host.Execute(command, stream, stream, stderr, cts.Token);
            }
            catch (OperationCanceledException)
            {
                status = 143;
            }
            catch (Exception ex)
            {
                stderr.WriteLine(ex.Message);
                status = 1;
            }
            // Every command and its answer goes to the model's commands.log.
            lock (_running)
            {
                File.AppendAllText(Path.Combine(Host.Root, "commands.log"), $"{DateTime.UtcNow:HH:mm:ss.fff} [{status}] {command}\n" + (stderr.GetStringBuilder().Length > 0 ? "    " + stderr.ToString().Trim().Replace("\n", "\n    ") + "\n" : ""));
            }
            _running.TryRemove(channel, out _);
            try
            {
                await stream.FlushAsync().ConfigureAwait(false);
                await channel.SendAsync(Microsoft.DevTunnels.Ssh.Buffer.Empty, CancellationToken.None).ConfigureAwait(false);
                await channel.CloseAsync((uint)status).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The client went away first.
            }
        }

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// RSA host keys whose public key blob is named "ssh-rsa" (RFC 8332) whichever signature
        /// algorithm is chosen; the library names the blob after the signature algorithm, which
        /// SSH clients refuse.
        /// </summary>
        private sealed class SshRsa : Rsa
        {
            public SshRsa(string name, string hash) : base(name, hash) { }

            public override ISigner CreateSigner(IKeyPair keyPair) => base.CreateSigner(((Key)keyPair).Inner);

            public override IVerifier CreateVerifier(IKeyPair keyPair) => base.CreateVerifier(((Key)keyPair).Inner);

            public sealed class Key : IKeyPair
            {
                public readonly KeyPair Inner;
                public Key(KeyPair inner) => Inner = inner;
                public string KeyAlgorithmName => Inner.KeyAlgorithmName;
                public bool HasPrivateKey => Inner.HasPrivateKey;
                public string Comment { get => Inner.Comment; set => Inner.Comment = value; }
                public Microsoft.DevTunnels.Ssh.Buffer GetPublicKeyBytes(string algorithmName) => Inner.GetPublicKeyBytes(null);
                public void SetPublicKeyBytes(Microsoft.DevTunnels.Ssh.Buffer keyBytes) => Inner.SetPublicKeyBytes(keyBytes);
                public void Dispose() => Inner.Dispose();
            }
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: ProxmoxHost.exe <model folder>");
                return 2;
            }
            using var program = new Program(args[0]);
            Console.WriteLine($"Proxmox host stand-in {program.Host.Node} listening on 127.0.0.1:{program.Port}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
