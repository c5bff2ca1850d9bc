// Stand-in for MSMQ and WCF's msmqIntegrationBinding, which Mono lacks: a WCF transport whose queue is a folder,
// one *.xml file a message holding its body as XmlSerializer writes it, taken in name order and removed, and an
// endpoint behaviour that hands the operation an MsmqMessage<T> of that body. Wired in src/App.config.
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace MsmqStub
{
    public class FolderQueueTransportElement : BindingElementExtensionElement
    {
        public override Type BindingElementType { get { return typeof(FolderQueueTransport); } }
        protected override BindingElement CreateBindingElement() { return new FolderQueueTransport(); }
    }

    public class FolderQueueTransport : TransportBindingElement
    {
        /// <summary>
        /// The scheme is file, so the endpoint address is a file URI naming the queue folder,
        /// whereas msmqIntegrationBinding uses the msmq.formatname scheme.
        /// </summary>
        public override string Scheme { get { return "file"; } }
        public override BindingElement Clone() { return new FolderQueueTransport(); }
        public override bool CanBuildChannelListener<TChannel>(BindingContext context) { return typeof(TChannel) == typeof(IInputChannel); }
        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            return (IChannelListener<TChannel>)new FolderQueueListener(context);
        }
    }

    class FolderQueueListener : ChannelListenerBase<IInputChannel>
    {
        readonly Uri uri;
        internal readonly SemaphoreSlim Free = new SemaphoreSlim(1);
        internal readonly CancellationTokenSource Stopping = new CancellationTokenSource();

        public FolderQueueListener(BindingContext context) : base(context.Binding)
        {
            uri = new Uri(context.ListenUriBaseAddress, context.ListenUriRelativeAddress);
        }

        public override Uri Uri { get { return uri; } }

        // One channel at a time, or several pollers race on the same files
        protected override IInputChannel OnAcceptChannel(TimeSpan timeout)
        {
            try { Free.Wait(Stopping.Token); } catch (OperationCanceledException) { return null; }
            return new FolderQueueChannel(this);
        }
        protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state) { return Async.Begin(() => OnAcceptChannel(timeout), callback, state); }
        protected override IInputChannel OnEndAcceptChannel(IAsyncResult result) { return ((Task<IInputChannel>)result).Result; }
        protected override bool OnWaitForChannel(TimeSpan timeout) { throw new NotSupportedException(); }
        protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        protected override bool OnEndWaitForChannel(IAsyncResult result) { throw new NotSupportedException(); }
        protected override void OnOpen(TimeSpan timeout) { Directory.CreateDirectory(uri.LocalPath); }
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { return Async.Begin(() => OnOpen(timeout), callback, state); }
        protected override void OnEndOpen(IAsyncResult result) { ((Task)result).Wait(); }
        protected override void OnClose(TimeSpan timeout) { Stopping.Cancel(); }
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { return Async.Begin(() => OnClose(timeout), callback, state); }
        protected override void OnEndClose(IAsyncResult result) { ((Task)result).Wait(); }
        protected override void OnAbort() { Stopping.Cancel(); }
    }

    class FolderQueueChannel : ChannelBase, IInputChannel
    {
        readonly FolderQueueListener listener;
        int released;

        public FolderQueueChannel(FolderQueueListener listener) : base(listener)
        {
            this.listener = listener;
        }

        public EndpointAddress LocalAddress { get { return new EndpointAddress(listener.Uri); } }

        public bool TryReceive(TimeSpan timeout, out Message message)
        {
            DateTime end = timeout < TimeSpan.FromDays(1) ? DateTime.UtcNow + timeout : DateTime.MaxValue;
            do
            {
                // Files are taken in ordinal name order, so delivery order is set by the file
                // names. In an MSMQ queue it is set by priority and arrival instead.
                string file = Directory.GetFiles(listener.Uri.LocalPath, "*.xml").OrderBy(name => name, StringComparer.Ordinal).FirstOrDefault();
                if (file != null)
                {
                    string xml = File.ReadAllText(file);
                    File.Delete(file);
                    message = Message.CreateMessage(MessageVersion.Default, "*", System.Xml.XmlReader.Create(new StringReader(xml)));
                    message.Headers.To = listener.Uri;
                    return true;
                }
            }
            while (DateTime.UtcNow < end && !listener.Stopping.Token.WaitHandle.WaitOne(200));
            message = null;
            return false;
        }
        public IAsyncResult BeginTryReceive(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return Async.Begin(() => Receive(timeout), callback, state);
        }
        public bool EndTryReceive(IAsyncResult result, out Message message)
        {
            message = ((Task<Message>)result).Result;
            return message != null;
        }
        public Message Receive() { return Receive(DefaultReceiveTimeout); }
        public Message Receive(TimeSpan timeout) { Message message; TryReceive(timeout, out message); return message; }
        public IAsyncResult BeginReceive(AsyncCallback callback, object state) { return BeginTryReceive(DefaultReceiveTimeout, callback, state); }
        public IAsyncResult BeginReceive(TimeSpan timeout, AsyncCallback callback, object state) { return BeginTryReceive(timeout, callback, state); }
        public Message EndReceive(IAsyncResult result) { return ((Task<Message>)result).Result; }
        public bool WaitForMessage(TimeSpan timeout) { throw new NotSupportedException(); }
        public IAsyncResult BeginWaitForMessage(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public bool EndWaitForMessage(IAsyncResult result) { throw new NotSupportedException(); }

        // Close comes twice: the listener's next channel is let out once
        protected override void OnClose(TimeSpan timeout) { if (Interlocked.Exchange(ref released, 1) == 0) listener.Free.Release(); }
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { return Async.Begin(() => OnClose(timeout), callback, state); }
        protected override void OnEndClose(IAsyncResult result) { ((Task)result).Wait(); }
        protected override void OnAbort() { OnClose(TimeSpan.Zero); }
        protected override void OnOpen(TimeSpan timeout) { }
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { return Async.Begin(() => OnOpen(timeout), callback, state); }
        protected override void OnEndOpen(IAsyncResult result) { ((Task)result).Wait(); }
    }

    /// <summary>
    /// Endpoint behaviour that sets itself as the operations' formatter: the message body becomes new MsmqMessage&lt;T&gt;(body)
    /// </summary>
    public class MsmqMessageFormatter : BehaviorExtensionElement, IEndpointBehavior, IDispatchMessageFormatter
    {
        Type parameterType;

        public override Type BehaviorType { get { return typeof(MsmqMessageFormatter); } }
        protected override object CreateBehavior() { return new MsmqMessageFormatter(); }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            parameterType = endpoint.Contract.Operations[0].SyncMethod.GetParameters()[0].ParameterType;
            foreach (DispatchOperation operation in endpointDispatcher.DispatchRuntime.Operations)
                operation.Formatter = this;
        }
        public void DeserializeRequest(Message message, object[] parameters)
        {
            XmlSerializer serializer = new XmlSerializer(parameterType.GetGenericArguments()[0]);
            // Only the body is passed to the MsmqMessage<T> constructor, so properties such as
            // Label and Priority keep the values that constructor gives them. The MSMQ integration
            // binding would fill them from the queued message.
            parameters[0] = Activator.CreateInstance(parameterType, serializer.Deserialize(message.GetReaderAtBodyContents()));
        }
        public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result) { throw new NotSupportedException(); }
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
        public void Validate(ServiceEndpoint endpoint) { }
    }

    static class Async
    {
        public static Task<T> Begin<T>(Func<T> work, AsyncCallback callback, object state)
        {
            Task<T> task = Task.Factory.StartNew(_ => work(), state, TaskCreationOptions.LongRunning);
            if (callback != null)
                task.ContinueWith(done => callback(done));
            return task;
        }
        public static Task Begin(Action work, AsyncCallback callback, object state)
        {
            return Begin(() => { work(); return true; }, callback, state);
        }
    }
}
