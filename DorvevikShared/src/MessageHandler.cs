/*
 * Each UI client connection gets one bounded frame queue and two threads. The writer thread drains
 * the queue to the socket, and the reader thread passes the models it receives to the callback.
 * Update and the heartbeat timer serialise once and put the same frame into every open queue.
 * Whichever thread of a pair fails first removes the queue and closes the socket. On the UI side,
 * MessageClient runs one loop that connects, reads until the link breaks and retries a second
 * later, while Update writes to whatever connection is current.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ElmetecLink.NetSerializer;

namespace Dorvevik.Shared
{
    /// <summary>
    /// The hardware monitor's side of the loopback channel: serves the UI clients on 127.0.0.1, sends them every model
    /// the plug-ins publish and hands every model a client sends to the callback given at construction.
    /// A frame is an int32 length and that many bytes of one model; an empty frame is a heartbeat.
    /// </summary>
    public class MessageHandler : IDisposable
    {
        /// <summary>The channel's port: the DORVEVIK_PORT environment setting, else 47281.</summary>
        public static int Port
        {
            get
            {
                int port;
                // The variable is read on every access rather than cached, so handler and client
                // agree only while it stays unchanged; an unset or non-numeric value gives 47281.
                return int.TryParse(Environment.GetEnvironmentVariable("DORVEVIK_PORT"), out port) ? port : 47281;
            }
        }

        /// <summary>
        /// Static, so it counts clients of every handler in the process; Listen raises it and Drop
        /// lowers it once per connection.
        /// </summary>
        static int clients;

        /// <summary>A UI client is connected to this process's handler.</summary>
        public static bool IsConnected { get { return clients > 0; } }

        /// <summary>When the UI last received a frame from the hardware monitor.</summary>
        public static DateTime LastUpdated { get; internal set; }

        /// <summary>
        /// The number of unsent frames one client's queue may hold before Send gives up on that
        /// client.
        /// </summary>
        const int QueueLimit = 10000;
        readonly Action<Model> onModel;
        readonly TcpListener listener;
        readonly List<BlockingCollection<byte[]>> queues = new List<BlockingCollection<byte[]>>();
        readonly Timer heartbeat;
        /// <summary>
        /// Polled by the listener and reader threads so that their loops end after Dispose.
        /// </summary>
        volatile bool disposed;

        public MessageHandler(Action<Model> onModel) : this(onModel, Port)
        {
        }

        public MessageHandler(Action<Model> onModel, int port)
        {
            this.onModel = onModel;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "Message Listener" }.Start();
            // An empty frame every two seconds reaches idle clients too, and MessageClient records
            // its arrival in LastUpdated.
            heartbeat = new Timer(_ => Send(new byte[0]), null, 2000, 2000);
        }

        /// <summary>Sends a model to every connected client; does nothing without clients.</summary>
        public void Update(Model model)
        {
            // Skips serialisation entirely when no client would receive the frame.
            if (!IsConnected || model == null)
                return;
            try
            {
                Send(Serializer.Serialize(model));
            }
            catch (Exception e)
            {
                ConsoleTrace.TraceError("MessageHandler.Update: " + e.Message);
            }
        }

        void Send(byte[] frame)
        {
            // TryAdd never waits: a full queue is completed instead, so a stalled client can't
            // block the publishing plug-in. Its writer then sends what is already queued, ends and
            // drops the client.
            lock (queues)
                foreach (var queue in queues.ToArray())
                    if (!queue.IsAddingCompleted && !queue.TryAdd(frame))
                        queue.CompleteAdding();
        }

        void Listen()
        {
            while (!disposed)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // After listener.Stop the accept throws and the loop re-checks disposed; other
                    // accept failures just try again.
                    continue;
                }
                var queue = new BlockingCollection<byte[]>(QueueLimit);
                lock (queues)
                    queues.Add(queue);
                // Raised before the threads start, so the very next Update already serialises for
                // this client.
                Interlocked.Increment(ref clients);
                new Thread(() => Write(client, queue)) { IsBackground = true, Name = "Message Writer" }.Start();
                // Both threads share the queue, so whichever ends first removes it via Drop and so
                // stops the other.
                new Thread(() => Read(client, queue)) { IsBackground = true, Name = "Message Reader" }.Start();
            }
        }

        /// <summary>One frame: its length, then its bytes.</summary>
        internal static void WriteFrame(Stream stream, byte[] frame)
        {
            var writer = new BinaryWriter(stream);
            writer.Write(frame.Length);
            writer.Write(frame);
            writer.Flush();
        }

        internal static byte[] ReadFrame(BinaryReader reader)
        {
            // An empty frame yields an empty array. At end of stream ReadInt32 throws
            // EndOfStreamException, an IOException, which Read treats as a normal disconnect.
            return reader.ReadBytes(reader.ReadInt32());
        }

        void Write(TcpClient client, BlockingCollection<byte[]> queue)
        {
            try
            {
                foreach (byte[] frame in queue.GetConsumingEnumerable())
                    WriteFrame(client.GetStream(), frame);
            }
            catch (Exception)
            {
            }
            Drop(client, queue);
        }

        void Read(TcpClient client, BlockingCollection<byte[]> queue)
        {
            try
            {
                var reader = new BinaryReader(client.GetStream());
                while (!disposed)
                {
                    byte[] frame = ReadFrame(reader);
                    // In the hardware monitor the callback is Host's writes.Add, so the reader
                    // only queues the model and the write-back thread applies it.
                    if (frame.Length > 0)
                        onModel(Serializer.Deserialize(frame));
                }
            }
            catch (Exception e)
            {
                // A closed or reset socket is the ordinary end of a session and isn't traced.
                if (!(e is IOException || e is ObjectDisposedException))
                    ConsoleTrace.TraceError("MessageHandler: " + e.Message);
            }
            Drop(client, queue);
        }

        void Drop(TcpClient client, BlockingCollection<byte[]> queue)
        {
            lock (queues)
            {
                // Only the first caller finds the queue, so the count is decremented and the
                // socket closed just once per connection.
                if (!queues.Remove(queue))
                    return;
                queue.CompleteAdding();
            }
            Interlocked.Decrement(ref clients);
            client.Close();
        }

        public void Dispose()
        {
            disposed = true;
            heartbeat.Dispose();
            // Makes the blocked AcceptTcpClient throw, which ends Listen once it sees disposed.
            listener.Stop();
            lock (queues)
                foreach (var queue in queues)
                    queue.CompleteAdding();
        }
    }

    /// <summary>
    /// The UI's side of the loopback channel: connects to the hardware monitor (again whenever it restarts), calls the
    /// callback for every model received, one at a time on its own thread, and sends models back.
    /// </summary>
    public class MessageClient
    {
        readonly Action<Model> onModel;
        readonly int port;
        readonly object sendLock = new object();
        /// <summary>
        /// Non-null only while a connection is open; Update copies it to a local so a concurrent
        /// reset can't null it mid-call.
        /// </summary>
        volatile TcpClient connection;
        volatile bool stopped;

        public MessageClient(Action<Model> onModel) : this(onModel, MessageHandler.Port)
        {
        }

        public MessageClient(Action<Model> onModel, int port)
        {
            this.onModel = onModel;
            this.port = port;
            new Thread(Run) { IsBackground = true, Name = "Message Client" }.Start();
        }

        void Run()
        {
            while (!stopped)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        // While the monitor isn't running this throws, and the outer catch leads
                        // to the one-second retry.
                        client.Connect(IPAddress.Loopback, port);
                        connection = client;
                        var reader = new BinaryReader(client.GetStream());
                        while (!stopped)
                        {
                            byte[] frame = MessageHandler.ReadFrame(reader);
                            // Set for heartbeats as well, so it shows the link is alive even when
                            // no model changes.
                            MessageHandler.LastUpdated = DateTime.Now;
                            if (frame.Length == 0)
                                continue;
                            try
                            {
                                // Deserialisation and callback errors are caught here, so one bad
                                // frame doesn't end the connection.
                                onModel(Serializer.Deserialize(frame));
                            }
                            catch (Exception e)
                            {
                                ConsoleTrace.TraceError("MessageClient callback: " + e.Message);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
                // Cleared before the wait, so models sent during the reconnect are dropped rather
                // than written to a dead socket.
                connection = null;
                if (!stopped)
                    Thread.Sleep(1000);
            }
        }

        /// <summary>Sends a model to the hardware monitor; dropped while not connected.</summary>
        public void Update(Model model)
        {
            var client = connection;
            if (client == null)
                return;
            try
            {
                byte[] frame = Serializer.Serialize(model);
                // Update may be called from several threads; the lock keeps one frame's length and
                // bytes from interleaving with another's.
                lock (sendLock)
                    MessageHandler.WriteFrame(client.GetStream(), frame);
            }
            catch (Exception e)
            {
                ConsoleTrace.TraceWarning("MessageClient.Update: " + e.Message);
            }
        }

        /// <summary>Closes the connection and stops reconnecting.</summary>
        public void Stop()
        {
            stopped = true;
            var client = connection;
            // Closing makes the blocked ReadFrame throw, and Run then leaves its loop because
            // stopped is set.
            if (client != null)
                client.Close();
        }
    }
}
