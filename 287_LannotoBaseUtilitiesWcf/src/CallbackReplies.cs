/*
 * Pairs each synchronous request-reply callback with its own reply on duplex session channels by
 * wrapping the inner listener's channels. CallbackReplies puts a Listener in the channel stack
 * only for IDuplexSessionChannel, and the Listener wraps each accepted channel in a Channel. Send
 * records, per thread, the MessageId of a message that relates to nothing, and that thread's next
 * receive waits for the message whose RelatesTo equals it. Other receives take messages that
 * relate to nothing. Only one thread at a time reads the inner channel, sorting what arrives into
 * a reply table or a request queue under one lock and waking every waiter.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace Lannoto.Base.Utilities.Wcf
{
    /// <summary>
    /// Mono's service side sends a request-reply callback and then receives its reply straight
    /// from the session channel, on which the service's own receive loop is already waiting: the
    /// loop took the reply (and failed it as an unknown request, operation '*'), and the callback
    /// took the client's next request as its reply. The service's session channels are therefore
    /// read one receiver at a time, and a reply goes to the callback whose request it relates to.
    /// Added under Mono to the binding of the endpoint and physical hosts' local channel (LocalWcf).
    /// </summary>
    public sealed class CallbackReplies : BindingElement
    {
        /// <summary>
        /// Holds no settings, so a fresh instance is a full copy.
        /// </summary>
        public override BindingElement Clone() => new CallbackReplies();

        public override T GetProperty<T>(BindingContext context) => context.GetInnerProperty<T>();

        public override bool CanBuildChannelListener<TChannel>(BindingContext context) => context.CanBuildInnerChannelListener<TChannel>();

        /// <summary>
        /// Other channel shapes are built by the inner elements unchanged.
        /// </summary>
        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context) => typeof(TChannel) != typeof(IDuplexSessionChannel)
            ? context.BuildInnerChannelListener<TChannel>() : (IChannelListener<TChannel>)(object)new Listener(context);
    }

    internal sealed class Listener : ChannelListenerBase<IDuplexSessionChannel>
    {
        private readonly IChannelListener<IDuplexSessionChannel> inner;

        public Listener(BindingContext context) : base(context.Binding) => inner = context.BuildInnerChannelListener<IDuplexSessionChannel>();

        public override Uri Uri => inner.Uri;
        public override T GetProperty<T>() => inner.GetProperty<T>();
        /// <summary>
        /// A null accept from the inner listener stays null instead of being wrapped.
        /// </summary>
        private IDuplexSessionChannel Wrap(IDuplexSessionChannel channel) => channel == null ? null : new Channel(this, channel);
        protected override IDuplexSessionChannel OnAcceptChannel(TimeSpan timeout) => Wrap(inner.AcceptChannel(timeout));
        protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state) => inner.BeginAcceptChannel(timeout, callback, state);
        protected override IDuplexSessionChannel OnEndAcceptChannel(IAsyncResult result) => Wrap(inner.EndAcceptChannel(result));
        protected override bool OnWaitForChannel(TimeSpan timeout) => inner.WaitForChannel(timeout);
        protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state) => inner.BeginWaitForChannel(timeout, callback, state);
        protected override bool OnEndWaitForChannel(IAsyncResult result) => inner.EndWaitForChannel(result);
        protected override void OnOpen(TimeSpan timeout) => inner.Open(timeout);
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => inner.BeginOpen(timeout, callback, state);
        protected override void OnEndOpen(IAsyncResult result) => inner.EndOpen(result);
        protected override void OnClose(TimeSpan timeout) => inner.Close(timeout);
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) => inner.BeginClose(timeout, callback, state);
        protected override void OnEndClose(IAsyncResult result) => inner.EndClose(result);
        protected override void OnAbort() => inner.Abort();
    }

    internal sealed class Channel : ChannelBase, IDuplexSessionChannel
    {
        // The request this thread sent last, whose reply its next receive waits for.
        [ThreadStatic] private static UniqueId sentRequest;

        private readonly IDuplexSessionChannel inner;
        private readonly object gate = new object();
        /// <summary>
        /// Messages without RelatesTo, in arrival order, for receives that wait for no particular
        /// reply.
        /// </summary>
        private readonly Queue<Message> requests = new Queue<Message>();
        /// <summary>
        /// Messages keyed by the RelatesTo they carry, each kept until the receive waiting for that
        /// id takes it.
        /// </summary>
        private readonly Dictionary<UniqueId, Message> replies = new Dictionary<UniqueId, Message>();
        /// <summary>
        /// reading is set while one thread is inside the inner receive with the lock released;
        /// ended is set once the inner channel returns a null message.
        /// </summary>
        private bool reading, ended;

        public Channel(ChannelManagerBase manager, IDuplexSessionChannel inner) : base(manager) => this.inner = inner;

        public IDuplexSession Session => inner.Session;
        public EndpointAddress LocalAddress => inner.LocalAddress;
        public EndpointAddress RemoteAddress => inner.RemoteAddress;
        public Uri Via => inner.Via;
        public override T GetProperty<T>() => inner.GetProperty<T>();

        public void Send(Message message) => Send(message, DefaultSendTimeout);

        public void Send(Message message, TimeSpan timeout)
        {
            // A message carrying RelatesTo is itself a reply, so it clears the mark and the
            // thread's next receive waits for nothing in particular.
            sentRequest = message.Headers.RelatesTo == null ? message.Headers.MessageId : null;
            inner.Send(message, timeout);
        }

        public IAsyncResult BeginSend(Message message, AsyncCallback callback, object state) => inner.BeginSend(message, callback, state);
        public IAsyncResult BeginSend(Message message, TimeSpan timeout, AsyncCallback callback, object state) => inner.BeginSend(message, timeout, callback, state);
        public void EndSend(IAsyncResult result) => inner.EndSend(result);

        public Message Receive() => Receive(DefaultReceiveTimeout);
        /// <summary>
        /// A timeout becomes TimeoutException; a true result with a null message passes through.
        /// </summary>
        public Message Receive(TimeSpan timeout) => TryReceive(timeout, out Message message) ? message : throw new TimeoutException();

        public bool TryReceive(TimeSpan timeout, out Message message)
        {
            // Reading and clearing first pairs each send with at most one receive on this thread.
            UniqueId reply = sentRequest;
            sentRequest = null;
            // TimeSpan.MaxValue means no limit; adding it to the current time would throw, so it
            // maps to DateTime.MaxValue.
            DateTime end = timeout == TimeSpan.MaxValue ? DateTime.MaxValue : DateTime.UtcNow + timeout;
            lock (gate)
            {
                // A reply waiter stops once its id arrives or the channel has ended; a request
                // waiter stops once the queue holds anything, including the null end marker.
                // Example: a thread that sent id X reads a request R, queues it and pulses, loops,
                // then reads a message relating to X and returns it, while a waiting request
                // reader wakes and takes R.
                while (reply != null ? !replies.ContainsKey(reply) && !ended : requests.Count == 0)
                {
                    TimeSpan left = end == DateTime.MaxValue ? TimeSpan.MaxValue : end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        message = null;
                        return false;
                    }
                    if (reading)
                    {
                        // Another thread is reading, so wait for its pulse, at most the time left,
                        // capped at int.MaxValue milliseconds.
                        Monitor.Wait(gate, left == TimeSpan.MaxValue ? Timeout.Infinite : (int)Math.Min(left.TotalMilliseconds, int.MaxValue));
                        continue;
                    }
                    reading = true;
                    Message next = null;
                    bool received = false;
                    // The lock is released for the blocking read so other receivers can wait and
                    // take stored messages meanwhile.
                    Monitor.Exit(gate);
                    try
                    {
                        received = inner.TryReceive(left, out next);
                    }
                    finally
                    {
                        // Re-entered in finally so the enclosing lock statement exits a held lock
                        // and reading is reset even if the inner receive throws.
                        Monitor.Enter(gate);
                        reading = false;
                        // A received null goes to the request queue as the end marker for one
                        // request reader.
                        if (received && next?.Headers.RelatesTo != null)
                            replies[next.Headers.RelatesTo] = next;
                        else if (received)
                            requests.Enqueue(next);
                        ended |= received && next == null;
                        // Every waiter rechecks its own condition, since any of them may be the
                        // one this message is for.
                        Monitor.PulseAll(gate);
                    }
                }
                // When the channel ended without the awaited reply, TryGetValue leaves message
                // null and the method still returns true, which WCF reads as the session's end.
                if (reply == null)
                    message = requests.Dequeue();
                else if (replies.TryGetValue(reply, out message))
                    replies.Remove(reply);
                return true;
            }
        }

        public IAsyncResult BeginReceive(AsyncCallback callback, object state) => BeginReceive(DefaultReceiveTimeout, callback, state);
        public IAsyncResult BeginReceive(TimeSpan timeout, AsyncCallback callback, object state) => BeginTryReceive(timeout, callback, state);
        public Message EndReceive(IAsyncResult result) => EndTryReceive(result, out Message message) ? message : throw new TimeoutException();

        public IAsyncResult BeginTryReceive(TimeSpan timeout, AsyncCallback callback, object state)
        {
            // TryReceive runs on the task's thread, so it sees that thread's sentRequest, not the
            // caller's.
            var task = Task.Factory.StartNew(_ => Tuple.Create(TryReceive(timeout, out Message message), message), state, TaskCreationOptions.LongRunning);
            // The callback gets the task itself as the IAsyncResult, which EndTryReceive casts
            // back.
            task.ContinueWith(t => callback?.Invoke(t));
            return task;
        }

        public bool EndTryReceive(IAsyncResult result, out Message message)
        {
            // GetResult rethrows a failure of TryReceive as its own exception rather than an
            // AggregateException.
            var received = ((Task<Tuple<bool, Message>>)result).GetAwaiter().GetResult();
            message = received.Item2;
            return received.Item1;
        }

        public bool WaitForMessage(TimeSpan timeout) => inner.WaitForMessage(timeout);
        public IAsyncResult BeginWaitForMessage(TimeSpan timeout, AsyncCallback callback, object state) => inner.BeginWaitForMessage(timeout, callback, state);
        public bool EndWaitForMessage(IAsyncResult result) => inner.EndWaitForMessage(result);

        protected override void OnOpen(TimeSpan timeout) => inner.Open(timeout);
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => inner.BeginOpen(timeout, callback, state);
        protected override void OnEndOpen(IAsyncResult result) => inner.EndOpen(result);
        protected override void OnClose(TimeSpan timeout) => inner.Close(timeout);
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) => inner.BeginClose(timeout, callback, state);
        protected override void OnEndClose(IAsyncResult result) => inner.EndClose(result);
        protected override void OnAbort() => inner.Abort();
    }
}
