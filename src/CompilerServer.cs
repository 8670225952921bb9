/*
 * Hosts a compiler over an IPC remoting channel and runs compile requests one at a time on the
 * thread that calls Start. Compile wraps each remote job in an unstarted task, queues it and
 * blocks its caller until Start's loop has run it. Start keeps draining the queue until RunTime
 * elapses or Stop cancels, then unpublishes the object and releases the channel.
 */
namespace ServiceLib
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Ipc;
    using System.Threading;
    using System.Threading.Tasks;

    using almedor.SkinBuilder;

    public class CompilerServer : MarshalByRefObject
    {
        /// <summary>
        /// This channel name and the "compiler" URI below form the address that Compiler connects
        /// to.
        /// </summary>
        private readonly IpcChannel channel = new IpcChannel("skinbuilder");

        private readonly BlockingCollection<Task> requests = new BlockingCollection<Task>();

        private readonly CancellationTokenSource stop = new CancellationTokenSource();

        public CompilerServer()
        {
            // Published at once, so that Program's compile thread finds it before Start runs.
            ChannelServices.RegisterChannel(channel, false);
            RemotingServices.Marshal(this, "compiler");
        }

        /// <summary>
        /// The infinite default means CancelAfter never fires, so only Stop ends the loop.
        /// </summary>
        public TimeSpan RunTime { get; set; } = Timeout.InfiniteTimeSpan;

        public override object InitializeLifetimeService()
        {
            // A null lease never expires, so clients can still reach the object after long idle
            // periods.
            return null;
        }

        public void Start()
        {
            stop.CancelAfter(RunTime);
            try
            {
                // Compiles run on this thread: WPF renders only on the STA thread that called Start.
                foreach (var request in requests.GetConsumingEnumerable(stop.Token))
                {
                    request.RunSynchronously();
                }
            }
            catch (OperationCanceledException)
            {
            }

            RemotingServices.Disconnect(this);
            ChannelServices.UnregisterChannel(channel);
        }

        public void Stop()
        {
            stop.Cancel();
        }

        public void Compile(Compiler compiler, List<string> files)
        {
            // This is the caller's serialized copy.
            compiler.UseService = false;
            var request = new Task(() => compiler.Compile(files));
            requests.Add(request);
            // Blocks the remoting thread until Start has run the task, so the caller returns only
            // after compiling.
            request.Wait();
        }
    }
}
