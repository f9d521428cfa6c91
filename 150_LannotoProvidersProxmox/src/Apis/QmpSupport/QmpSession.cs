/*
 * Opens a QMP connection to a virtual machine by running socat over an interactive SSH command,
 * then exchanges newline-delimited JSON messages through a line reader and writer. The constructor
 * reads the greeting and calls Qmp_capabilities before returning, so a constructed session is
 * ready for commands. Execute writes one command line and reads lines until a success or error
 * reply with the same id arrives; events met on the way go to OnEvent subscribers and other
 * messages are dropped. Reply parses each line once, classifies it by its top-level key and keeps
 * that key's value for typed deserialization later.
 */
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Providers.CoreStuff;
using Lannoto.Providers.CoreStuff.Model.Qmp;
using Lannoto.Providers.Proxmox.Model.Qmp;
using Lannoto.Providers.Ssh;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Lannoto.Providers.Proxmox.Apis.QmpSupport
{
    public sealed class QmpSession : Releasable
    {
        public readonly ITraceSource Tracer;
        public readonly Greeting Greeting;
        public Action<Reply> OnEvent;

        /// <summary>
        /// If setup fails after the SSH command has started, the session is disposed. For failures
        /// other than SshCommandException, the command's outcome is checked, and an SSH failure is
        /// thrown alongside the original exception in an AggregateException.
        /// </summary>
        public QmpSession(SshSession sshSession, string address, SshCommandProfile sshProfile)
        {
            Tracer = sshSession.Tracer ?? TraceContext.Current.Source;
            _cmd = sshSession.StartInteractiveCommand(
                SshSession.QuoteCommand("socat - {0}", address),
                sshProfile
            );
            try
            {
                _reader = new LineReader(_cmd.OutputStream, true);
                _writer = new LineWriter(_cmd.InputStream, false);
                // The first line must be the greeting. If the stream has already ended, the null
                // line makes Reply throw EndOfStreamException.
                var greetingReply = new Reply(ReadNextReply(sshProfile.Cancellation));

                Greeting = greetingReply.Greeting;
                if (Greeting == null)
                {
                    Tracer.Error("Received unexcpected greeting", greetingReply, this);
                    throw new QmpException(greetingReply, null);
                }
                Tracer.Verbose("Greeting", Greeting, this);

                // QMP accepts no other commands until capabilities are negotiated, so this call
                // must follow the greeting and come before any Execute.
                this.Qmp_capabilities(null, sshProfile.Cancellation);
            }
            catch (SshCommandException)
            {
                Dispose();
                throw;
            }
            catch (Exception ex)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo sshEx = null;
                // Outcome may be null if the command has not finished. A failed outcome is
                // captured rather than thrown here, so Dispose below still runs.
                try
                {
                    _cmd.Outcome?.ThrowIfUnsuccessful();
                }
                catch (Exception outcomeEx)
                {
                    sshEx = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(outcomeEx);
                }
                Dispose();
                if (sshEx == null)
                {
                    // A bare throw keeps the original exception and its stack trace.
                    throw;
                }

                throw new AggregateException(sshEx.SourceException, ex);
            }
        }

        void RaiseEvent(Reply eventMsg)
        {
            // Copying the delegate to a local means a concurrent unsubscribe cannot null it
            // between the check and the invocation.
            var action = OnEvent;
            if (action == null)
                return;
            using (new ScopedTraceSource(Tracer))
            {
                // Each subscriber is wrapped as its own action and passed to
                // PerformMandatoryActions, instead of invoking the multicast delegate directly.
                var actions = action.GetInvocationList()
                    .Cast<Action<Reply>>()
                    .Select<Action<Reply>, Action>(a => () => a(eventMsg));
                CoreUtil.PerformMandatoryActions(actions);
            }
        }

        private string ReadNextReply(CancellationToken cancellation)
        {
            var jsonResult = _reader.ReadLine(cancellation);
            Tracer.Trace("Received", jsonResult, this);
            return jsonResult;
        }

        /// <summary>
        /// The loop ends only by returning or by an exception, such as EndOfStreamException at end
        /// of stream. For a command with id "5": an event line is raised, a reply with id "4" is
        /// discarded, and a success line with id "5" is returned. A matching id on a message that
        /// is neither success nor error falls through to the event check.
        /// </summary>
        private Reply ReadReplyMessage(string id, CancellationToken cancellation)
        {
            while (true)
            {
                var reply = new Reply(ReadNextReply(cancellation));
                if (reply.Id == id)
                {
                    if (reply.IsSuccess || reply.IsError)
                    {
                        return reply;
                    }
                }
                if (reply.IsEvent)
                {
                    RaiseEvent(reply);
                    continue;
                }

                Tracer.Verbose("Discarding messaage", this);
            }
        }
        /// <summary>
        /// Out-of-band commands are rejected. Otherwise the command's string conversion is written
        /// as one line, and the reply matching its id is awaited.
        /// </summary>
        public Reply Execute(Command command, CancellationToken cancellation)
        {
            if (command.IsOutOfBand)
                throw new NotSupportedException("OOB is not implemented");
            Tracer.Trace("Send", command, this);
            _writer.WriteLine((string)command, cancellation);
            return ReadReplyMessage(command.Id, cancellation);
        }
        /// <summary>
        /// An error reply is traced with its parsed error info; any other non-success is traced as
        /// the whole reply. In both cases QmpException carries the reply and the command.
        /// </summary>
        public Reply ExecuteSuccessfully(Command command, CancellationToken cancellation)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            var reply = Execute(command, cancellation);
            if (!reply.IsSuccess)
            {
                Tracer.Error("Execute failed", reply.IsError ? reply.Error : (object)reply, this);
                throw new QmpException(reply, command);
            }
            return reply;
        }

        private InteractiveCommand _cmd;
        private readonly LineReader _reader;
        private readonly LineWriter _writer;
        /// <summary>
        /// For vmId 101 this gives "UNIX-CONNECT:/var/run/qemu-server/101.qmp". Invariant
        /// formatting keeps the number free of culture-specific characters.
        /// </summary>
        public static string ProxmoxQmpUnixDomainSocketPath(long vmId) => FormattableString.Invariant($"UNIX-CONNECT:/var/run/qemu-server/{vmId}.qmp");
        public void SetSuccessful()
            => _cmd?.SetSuccessful();

        public override void Release()
        {
            // Clearing _cmd before doing any work makes later calls return immediately.
            var cmd = _cmd;
            _cmd = null;
            if (cmd == null) return;
            using (new ScopedTraceSource(Tracer))
            {
                var actions = new Action[]
                {
                    () => _reader?.Dispose(),
                    () => _writer?.Dispose(),
                    () => cmd.Release(),
                };
                CoreUtil.PerformMandatoryActions(actions);
            }
        }
    }

    public class Reply: IRenderableAsProperties
    {
        public enum Categories
        {
            Greeting,
            Success,
            Error,
            Event,
        }

        public readonly Categories Category;
        public readonly string Id;
        public readonly string JsonMessage;
        private readonly JsonElement _categoryElement;

        /// <summary>
        /// Keys are checked in the order return, error, event, QMP, and the first match sets the
        /// category. The id is kept only when it is a JSON string, so a numeric id leaves Id null.
        /// The element is cloned because the document is disposed when the constructor ends.
        /// </summary>
        public Reply(string jsonMessage)
        {
            if (jsonMessage == null)
                throw new EndOfStreamException("No reply");
            using var document = JsonDocument.Parse(jsonMessage);
            var root = document.RootElement;
            if (root.TryGetProperty(Literals.Return, out var retVal))
                Category = Categories.Success;
            else if (root.TryGetProperty(Literals.Error, out retVal))
                Category = Categories.Error;
            else if (root.TryGetProperty(Literals.Event, out retVal))
                Category = Categories.Event;
            else if (root.TryGetProperty(Literals.Qmp, out retVal))
                Category = Categories.Greeting;
            else throw new FormatException($"Message cannot be categorized. Reply: {jsonMessage}");

            if (root.TryGetProperty(Literals.Id, out var idElement)
                && idElement.ValueKind == JsonValueKind.String)
                Id = idElement.ToString();
            JsonMessage = jsonMessage;
            _categoryElement = retVal.Clone();
        }

        /// <summary>
        /// The copy shares the already cloned element, so Reply&lt;T&gt; can wrap an existing reply
        /// without parsing the text again.
        /// </summary>
        public Reply(Reply reply)
        {
            Category = reply.Category;
            Id = reply.Id;
            JsonMessage = reply.JsonMessage;
            _categoryElement = reply._categoryElement;
        }

        #region Consts
        public static class Literals
        {
            public const string Qmp = "QMP";
            public const string Return = "return";
            public const string Error = "error";
            public const string Event = "event";
            public const string Id = "id";
        }
        #endregion

        #region Shortcuts
        public bool IsSuccess => Category == Categories.Success;
        public bool IsError => Category == Categories.Error;
        public bool IsEvent => Category == Categories.Event;
        public bool IsGreeting => Category == Categories.Greeting;
        public override string ToString() => JsonMessage;


        /// <summary>
        /// Deserialized again on every access. Null when the reply is of another category.
        /// </summary>
        public Greeting Greeting => Category != Categories.Greeting ? null :
            JsonSerializer.Deserialize<Greeting>(_categoryElement, QmpModelContext.JsonSerializerOptions);
        public ErrorInfo Error => Category != Categories.Error ? null :
            JsonSerializer.Deserialize<ErrorInfo>(_categoryElement, QmpModelContext.JsonSerializerOptions);
        /// <summary>
        /// For non-success replies this is a default JsonElement, whose ValueKind is Undefined.
        /// </summary>
        public JsonElement JsonReturn => Category == Categories.Success ? _categoryElement : default;

        /// <summary>
        /// Returns default(T) for non-success replies rather than throwing.
        /// </summary>
        public T Return<T>() => Category == Categories.Success
            ? JsonSerializer.Deserialize<T>(_categoryElement, QmpModelContext.JsonSerializerOptions)
            : default;
        #endregion

        /// <summary>
        /// Exposes the raw JSON under "Root" and the category under "Category".
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props["Root"] = ToString();
            props[nameof(Category)] = Category;
        }
    }

    /// <summary>
    /// Typed view whose Return deserializes the success value as T on each access.
    /// </summary>
    public sealed class Reply<T> : Reply
    {
        public Reply(string jsonMessage) : base(jsonMessage) { }
        public Reply(Reply reply) : base(reply) { }
        public T Return => Return<T>();
    }
}
