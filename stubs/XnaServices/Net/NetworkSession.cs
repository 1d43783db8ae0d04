// Stand-in for XNA 4.0's Microsoft.Xna.Framework.Net.NetworkSession. System Link sessions carry
// packets between game processes on this machine, over TCP on the loopback address only: the
// host listens on the first free port of XNA_SYSTEMLINK_PORT (default 31337) and the three after
// it; Find probes those ports; each joiner keeps one connection to the host, which relays its
// packets to the others and replicates the gamer list and the session properties. The host pings
// each joiner up to twice a second (once its last ping is answered) and the joiner answers in its
// Update, untouched by the simulated latency and loss: the smoothed round trip is that joiner's
// RoundtripTime on the host. Each ping carries the host's measures, so that a joiner has its round
// trip to the host and, through the host, to each other joiner (both legs). Xbox LIVE sessions
// (PlayerMatch) and invites are not available: those requests fail.
// Everything the session does to its gamers happens inside Update, on the caller's thread.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public sealed class NetworkSession : IDisposable
    {
        #region wire format: [int32 length][byte kind][body]
        const byte Probe = 1, Info = 2, Hello = 3, Welcome = 4, Refused = 5, Joined = 6, Left = 7, Props = 8, Data = 9, Ended = 10,
            Ping = 11, Pong = 12;
        const byte Everyone = 255;
        const int PortCount = 4, MaxFrame = 1 << 20;
        const double PingSeconds = 0.5;

        static int BasePort
        {
            get
            {
                int port;
                string s = Environment.GetEnvironmentVariable("XNA_SYSTEMLINK_PORT");
                return int.TryParse(s, out port) && port > 0 && port <= 65535 - PortCount ? port : 31337;
            }
        }

        static byte[] Frame(byte kind, Action<BinaryWriter> body)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(0);
            w.Write(kind);
            if (body != null) body(w);
            w.Flush();
            byte[] frame = stream.ToArray();
            BinaryPrimitives.WriteInt32LittleEndian(frame, frame.Length - 4);
            return frame;
        }

        /// <summary>Reads the body of a received frame (whose first byte is its kind).</summary>
        static BinaryReader Body(byte[] frame)
        {
            return new BinaryReader(new MemoryStream(frame, 1, frame.Length - 1));
        }

        /// <summary>One TCP connection: host to joiner, or a searcher's probe.</summary>
        sealed class Link
        {
            readonly TcpClient client;
            readonly NetworkStream stream;
            internal NetworkGamer Gamer;
            /// <summary>Host: a ping went out on this connection and its answer has not come back.</summary>
            internal bool Pinged;

            internal Link(TcpClient client)
            {
                this.client = client;
                client.NoDelay = true;
                stream = client.GetStream();
            }

            internal int ReadTimeout { set { stream.ReadTimeout = value; } }

            internal void Send(byte[] frame)
            {
                try { lock (this) stream.Write(frame, 0, frame.Length); }
                catch (Exception) { } // a dead peer is seen by its reader
            }

            /// <summary>The next frame without its length, or null once the connection is gone.</summary>
            internal byte[] ReadFrame()
            {
                try
                {
                    byte[] length = new byte[4];
                    stream.ReadExactly(length);
                    int n = BinaryPrimitives.ReadInt32LittleEndian(length);
                    if (n < 1 || n > MaxFrame) return null;
                    byte[] frame = new byte[n];
                    stream.ReadExactly(frame);
                    return frame;
                }
                catch (Exception) { return null; }
            }

            internal void StartReading(NetworkSession session)
            {
                var thread = new Thread(() =>
                {
                    byte[] frame;
                    while ((frame = ReadFrame()) != null)
                    {
                        Interlocked.Add(ref session.bytesReceived, frame.Length + 4);
                        session.incoming.Enqueue(new Incoming { From = this, Frame = frame, Ticks = Stopwatch.GetTimestamp() });
                    }
                    session.incoming.Enqueue(new Incoming { From = this, Frame = null });
                });
                thread.IsBackground = true;
                thread.Name = "SystemLink reader";
                thread.Start();
            }

            internal void Close()
            {
                try { client.Close(); } catch (Exception) { }
            }
        }

        struct Incoming { public Link From; public byte[] Frame; public long Ticks; }
        struct Held { public long Due; public NetworkGamer Sender; public byte[] Data; }
        #endregion

        readonly bool isHost;
        readonly int maxGamers;
        readonly List<NetworkGamer> gamers = new List<NetworkGamer>();
        readonly List<LocalNetworkGamer> localGamers = new List<LocalNetworkGamer>();
        readonly List<Link> links = new List<Link>(); // host: one per joined gamer; joiner: the host
        readonly ConcurrentQueue<Incoming> incoming = new ConcurrentQueue<Incoming>();
        readonly Queue<Action> toRaise = new Queue<Action>();
        readonly List<Held> held = new List<Held>();
        readonly List<Held> loopback = new List<Held>();
        readonly Random random = new Random();
        TcpListener listener;
        bool ended;
        long bytesReceived, bytesSent, statsStart = Stopwatch.GetTimestamp(), lastPing;

        NetworkSession(bool isHost, int maxGamers)
        {
            this.isHost = isHost;
            // This stub clamps an out-of-range maxGamers to 1 to 31, whereas XNA throws
            // ArgumentOutOfRangeException when maxGamers is below 2 or above 31.
            this.maxGamers = Math.Max(1, Math.Min(maxGamers, 31));
            AllGamers = new GamerCollection<NetworkGamer>(gamers);
            LocalGamers = new GamerCollection<LocalNetworkGamer>(localGamers);
            SessionProperties = new NetworkSessionProperties(() => this.isHost && !IsDisposed);
        }

        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;

        public bool IsHost { get { return isHost; } }
        public bool IsDisposed { get; private set; }
        /// <summary>Every gamer in the session, the local one included; the same objects while they stay.</summary>
        public GamerCollection<NetworkGamer> AllGamers { get; private set; }
        public GamerCollection<LocalNetworkGamer> LocalGamers { get; private set; }
        /// <summary>Written by the host (readable at once), sent to the others on the next Update.</summary>
        public NetworkSessionProperties SessionProperties { get; private set; }
        public int BytesPerSecondSent { get; private set; }
        public int BytesPerSecondReceived { get; private set; }
        /// <summary>Delay added to each packet received from another machine.</summary>
        public TimeSpan SimulatedLatency { get; set; }
        /// <summary>Share (0..1) of received packets without SendDataOptions.Reliable that are dropped.</summary>
        public float SimulatedPacketLoss { get; set; }

        #region create, find, join (Begin* run on a worker; End* return its result or throw its error)
        static IAsyncResult Begin<T>(Func<T> work, AsyncCallback callback, object asyncState)
        {
            Task<T> task = Task.Factory.StartNew(state => work(), asyncState, CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
            if (callback != null) task.ContinueWith(t => callback(t));
            return task;
        }

        static T End<T>(IAsyncResult result)
        {
            return ((Task<T>)result).GetAwaiter().GetResult();
        }

        static void CheckType(NetworkSessionType sessionType)
        {
            // Only SystemLink passes, so Local is refused here along with the Xbox LIVE types,
            // unlike XNA, which also hosts Local sessions that need no network at all.
            if (sessionType != NetworkSessionType.SystemLink)
                throw new NetworkNotAvailableException(sessionType + " sessions need Xbox LIVE, which is not available here; only System Link is.");
        }

        static string LocalGamertag { get { return Gamer.SignedInGamers[0].Gamertag; } }

        /// <summary>Hosts a session with the one local gamer (maxLocalGamers is not used: there is one profile).</summary>
        public static IAsyncResult BeginCreate(NetworkSessionType sessionType, int maxLocalGamers, int maxGamers, AsyncCallback callback, object asyncState)
        {
            return Begin(() => CreateHost(sessionType, maxGamers), callback, asyncState);
        }

        public static NetworkSession EndCreate(IAsyncResult result) { return End<NetworkSession>(result); }

        /// <summary>Finds the sessions hosted on this machine (searchProperties are not used).</summary>
        public static IAsyncResult BeginFind(NetworkSessionType sessionType, int maxLocalGamers, NetworkSessionProperties searchProperties, AsyncCallback callback, object asyncState)
        {
            return Begin(() => FindHosts(sessionType), callback, asyncState);
        }

        public static AvailableNetworkSessionCollection EndFind(IAsyncResult result) { return End<AvailableNetworkSessionCollection>(result); }

        public static IAsyncResult BeginJoin(AvailableNetworkSession availableSession, AsyncCallback callback, object asyncState)
        {
            if (availableSession == null) throw new ArgumentNullException("availableSession");
            return Begin(() => JoinHost(availableSession), callback, asyncState);
        }

        public static NetworkSession EndJoin(IAsyncResult result) { return End<NetworkSession>(result); }

        /// <summary>Invites come through Xbox LIVE, which is not available: this always fails.</summary>
        public static IAsyncResult BeginJoinInvited(int maxLocalGamers, AsyncCallback callback, object asyncState)
        {
            return Begin<NetworkSession>(() => { throw new NetworkNotAvailableException("There is no invitation: Xbox LIVE is not available here."); }, callback, asyncState);
        }

        public static NetworkSession EndJoinInvited(IAsyncResult result) { return End<NetworkSession>(result); }

        static NetworkSession CreateHost(NetworkSessionType sessionType, int maxGamers)
        {
            CheckType(sessionType);
            var session = new NetworkSession(true, maxGamers);
            for (int i = 0; i < PortCount && session.listener == null; i++)
            {
                var listener = new TcpListener(IPAddress.Loopback, BasePort + i);
                try { listener.Start(); session.listener = listener; }
                catch (SocketException) { }
            }
            if (session.listener == null)
                throw new NetworkException("No free System Link port from " + BasePort + " to " + (BasePort + PortCount - 1) + ".");
            session.AddGamer(new LocalNetworkGamer(session, 0, LocalGamertag, true));

            var accept = new Thread(() =>
            {
                try { while (true) new Link(session.listener.AcceptTcpClient()).StartReading(session); }
                catch (Exception) { } // the listener was stopped
            });
            accept.IsBackground = true;
            accept.Name = "SystemLink host";
            accept.Start();
            return session;
        }

        static AvailableNetworkSessionCollection FindHosts(NetworkSessionType sessionType)
        {
            CheckType(sessionType);
            var found = new List<AvailableNetworkSession>();
            for (int i = 0; i < PortCount; i++)
            {
                using (var client = new TcpClient())
                {
                    try
                    {
                        if (!client.ConnectAsync(IPAddress.Loopback, BasePort + i).Wait(1000)) continue;
                        var link = new Link(client);
                        link.ReadTimeout = 2000;
                        long start = Stopwatch.GetTimestamp();
                        link.Send(Frame(Probe, null));
                        byte[] frame = link.ReadFrame();
                        if (frame == null || frame[0] != Info) continue;
                        BinaryReader r = Body(frame);
                        var session = new AvailableNetworkSession
                        {
                            Port = BasePort + i,
                            QualityOfService = new QualityOfService(Stopwatch.GetElapsedTime(start)),
                            HostGamertag = r.ReadString(),
                            CurrentGamerCount = r.ReadByte(),
                            MaxGamers = r.ReadByte(),
                            SessionProperties = new NetworkSessionProperties(() => false),
                        };
                        session.SessionProperties.Read(r);
                        found.Add(session);
                    }
                    catch (Exception) { } // nobody hosts on that port
                }
            }
            return new AvailableNetworkSessionCollection(found);
        }

        static NetworkSession JoinHost(AvailableNetworkSession available)
        {
            var client = new TcpClient();
            Link link = null;
            try
            {
                if (!client.ConnectAsync(IPAddress.Loopback, available.Port).Wait(2000)) throw new TimeoutException();
                link = new Link(client);
                link.Send(Frame(Hello, w => w.Write(LocalGamertag)));
                link.ReadTimeout = 5000;
                byte[] frame = link.ReadFrame();
                if (frame == null || frame[0] != Welcome) throw new NetworkSessionJoinException("The host refused the join (the session is full or gone).");
                link.ReadTimeout = Timeout.Infinite;

                var session = new NetworkSession(false, available.MaxGamers);
                BinaryReader r = Body(frame);
                byte myId = r.ReadByte();
                session.SessionProperties.Read(r);
                for (int n = r.ReadByte(); n > 0; n--)
                {
                    byte id = r.ReadByte();
                    bool host = r.ReadBoolean();
                    string tag = r.ReadString();
                    NetworkGamer g = id == myId ? new LocalNetworkGamer(session, id, tag, host) : new NetworkGamer(session, id, tag, host);
                    session.AddGamer(g);
                    if (host) link.Gamer = g;
                }
                session.links.Add(link);
                link.StartReading(session);
                return session;
            }
            catch (NetworkException) { client.Close(); throw; }
            catch (Exception e) { client.Close(); throw new NetworkSessionJoinException("Could not join the session: " + e.Message); }
        }
        #endregion

        #region per frame
        /// <summary>
        /// Takes in what the connections received: joins, departures, properties, packets (which
        /// become available to ReceiveData) and pings; sends changed properties and, as host, pings;
        /// raises the events.
        /// </summary>
        public void Update()
        {
            if (IsDisposed) return;
            Incoming m;
            while (!ended && incoming.TryDequeue(out m))
            {
                if (isHost) HostHandle(m);
                else JoinerHandle(m);
            }
            if (isHost && SessionProperties.Changed)
            {
                SessionProperties.Changed = false;
                byte[] frame = Frame(Props, SessionProperties.Write);
                foreach (Link link in links) SendTo(link, frame);
            }
            if (isHost && links.Count > 0 && Stopwatch.GetElapsedTime(lastPing).TotalSeconds >= PingSeconds)
            {
                lastPing = Stopwatch.GetTimestamp();
                byte[] ping = Frame(Ping, w =>
                {
                    w.Write(lastPing);
                    w.Write((byte)links.Count);
                    foreach (Link link in links) { w.Write(link.Gamer.Id); w.Write(link.Gamer.RoundtripTime.Ticks); }
                });
                foreach (Link link in links)
                    if (!link.Pinged) { link.Pinged = true; SendTo(link, ping); }
            }

            LocalNetworkGamer me = localGamers[0];
            foreach (Held h in loopback) me.Enqueue(h.Data, h.Sender);
            loopback.Clear();
            long now = Stopwatch.GetTimestamp();
            int due = 0;
            while (due < held.Count && held[due].Due <= now) { me.Enqueue(held[due].Data, held[due].Sender); due++; }
            held.RemoveRange(0, due);

            double seconds = Stopwatch.GetElapsedTime(statsStart).TotalSeconds;
            if (seconds >= 1)
            {
                BytesPerSecondSent = (int)(Interlocked.Exchange(ref bytesSent, 0) / seconds);
                BytesPerSecondReceived = (int)(Interlocked.Exchange(ref bytesReceived, 0) / seconds);
                statsStart = Stopwatch.GetTimestamp();
            }

            while (toRaise.Count > 0 && !IsDisposed) toRaise.Dequeue()();
            if (ended) Close();
        }

        void HostHandle(Incoming m)
        {
            Link from = m.From;
            if (m.Frame == null)
            {
                if (from.Gamer != null && links.Remove(from))
                {
                    byte id = from.Gamer.Id;
                    RemoveGamer(from.Gamer);
                    byte[] left = Frame(Left, w => w.Write(id));
                    foreach (Link link in links) SendTo(link, left);
                }
                from.Close();
                return;
            }
            BinaryReader r = Body(m.Frame);
            switch (m.Frame[0])
            {
                case Probe:
                    SendTo(from, Frame(Info, w =>
                    {
                        w.Write(localGamers[0].Gamertag);
                        w.Write((byte)gamers.Count);
                        w.Write((byte)maxGamers);
                        SessionProperties.Write(w);
                    }));
                    break;
                case Hello:
                    if (from.Gamer != null) break;
                    if (gamers.Count >= maxGamers) { SendTo(from, Frame(Refused, null)); from.Close(); break; }
                    var g = new NetworkGamer(this, NewId(), r.ReadString(), false);
                    from.Gamer = g;
                    AddGamer(g);
                    SendTo(from, Frame(Welcome, w =>
                    {
                        w.Write(g.Id);
                        SessionProperties.Write(w);
                        w.Write((byte)gamers.Count);
                        foreach (NetworkGamer each in gamers) { w.Write(each.Id); w.Write(each.IsHost); w.Write(each.Gamertag); }
                    }));
                    byte[] joined = Frame(Joined, w => { w.Write(g.Id); w.Write(g.Gamertag); });
                    foreach (Link link in links) SendTo(link, joined);
                    links.Add(from);
                    break;
                case Data:
                    if (from.Gamer == null) break;
                    r.ReadByte(); // the sender is the gamer of the connection
                    byte to = r.ReadByte();
                    var options = (SendDataOptions)r.ReadByte();
                    byte[] data = r.ReadBytes(m.Frame.Length - 4);
                    if (to == Everyone || to == localGamers[0].Id) Deliver(from.Gamer, data, options, m.Ticks);
                    byte[] relay = null;
                    foreach (Link link in links)
                        if (link != from && (to == Everyone || link.Gamer.Id == to))
                            SendTo(link, relay ?? (relay = DataFrame(from.Gamer.Id, to, options, data)));
                    break;
                case Pong:
                    if (from.Gamer == null) break;
                    from.Pinged = false;
                    from.Gamer.RoundtripTime = Smoothed(from.Gamer.RoundtripTime, Stopwatch.GetElapsedTime(r.ReadInt64(), m.Ticks));
                    break;
            }
        }

        void JoinerHandle(Incoming m)
        {
            if (m.Frame == null || m.Frame[0] == Ended)
            {
                ended = true;
                var reason = m.Frame == null ? NetworkSessionEndReason.Disconnected : NetworkSessionEndReason.HostEndedSession;
                toRaise.Enqueue(() => SessionEnded?.Invoke(this, new NetworkSessionEndedEventArgs(reason)));
                return;
            }
            BinaryReader r = Body(m.Frame);
            switch (m.Frame[0])
            {
                case Joined:
                    byte id = r.ReadByte();
                    AddGamer(new NetworkGamer(this, id, r.ReadString(), false));
                    break;
                case Left:
                    NetworkGamer gone = FindGamer(r.ReadByte());
                    if (gone != null) RemoveGamer(gone);
                    break;
                case Props:
                    SessionProperties.Read(r);
                    break;
                case Data:
                    NetworkGamer sender = FindGamer(r.ReadByte());
                    byte to = r.ReadByte();
                    var options = (SendDataOptions)r.ReadByte();
                    byte[] data = r.ReadBytes(m.Frame.Length - 4);
                    if (sender != null && (to == Everyone || to == localGamers[0].Id)) Deliver(sender, data, options, m.Ticks);
                    break;
                case Ping:
                    long sent = r.ReadInt64();
                    SendTo(m.From, Frame(Pong, w => w.Write(sent)));
                    TakeRoundtrips(m.From.Gamer, r);
                    break;
            }
        }

        /// <summary>
        /// From the host's ping: the round trips it measured to each joiner. This joiner's is its
        /// round trip to the host; another joiner's adds its own leg to the host to this one's.
        /// </summary>
        void TakeRoundtrips(NetworkGamer host, BinaryReader r)
        {
            var measured = new Dictionary<byte, TimeSpan>();
            for (int n = r.ReadByte(); n > 0; n--) measured[r.ReadByte()] = new TimeSpan(r.ReadInt64());
            TimeSpan mine;
            if (!measured.TryGetValue(localGamers[0].Id, out mine) || mine <= TimeSpan.Zero) return;
            host.RoundtripTime = mine;
            foreach (NetworkGamer g in gamers)
            {
                TimeSpan theirs;
                if (!g.IsLocal && !g.IsHost && measured.TryGetValue(g.Id, out theirs) && theirs > TimeSpan.Zero)
                    g.RoundtripTime = mine + theirs;
            }
        }

        /// <summary>A moving average of the round trips: the first sample, then each new one weighs a quarter.</summary>
        static TimeSpan Smoothed(TimeSpan average, TimeSpan sample)
        {
            return average <= TimeSpan.Zero ? sample : average + (sample - average) / 4;
        }

        /// <summary>Queues a packet from another machine, after the simulated latency and loss.</summary>
        void Deliver(NetworkGamer sender, byte[] data, SendDataOptions options, long ticks)
        {
            if ((options & SendDataOptions.Reliable) == 0 && SimulatedPacketLoss > 0 && random.NextDouble() < SimulatedPacketLoss) return;
            held.Add(new Held { Due = ticks + (long)(SimulatedLatency.TotalSeconds * Stopwatch.Frequency), Sender = sender, Data = data });
        }

        static byte[] DataFrame(byte from, byte to, SendDataOptions options, byte[] data)
        {
            return Frame(Data, w => { w.Write(from); w.Write(to); w.Write((byte)options); w.Write(data); });
        }

        void SendTo(Link link, byte[] frame)
        {
            link.Send(frame);
            Interlocked.Add(ref bytesSent, frame.Length);
        }

        /// <summary>From LocalNetworkGamer.SendData: recipient null sends to everyone, the sender included.</summary>
        internal void Send(byte[] data, SendDataOptions options, NetworkGamer recipient)
        {
            if (IsDisposed) throw new ObjectDisposedException("NetworkSession");
            LocalNetworkGamer me = localGamers[0];
            if (recipient == null || recipient == me) loopback.Add(new Held { Sender = me, Data = data });
            if (recipient == me || ended) return;
            byte to = recipient == null ? Everyone : recipient.Id;
            byte[] frame = DataFrame(me.Id, to, options, data);
            foreach (Link link in links) // the host sends to its joiners; a joiner to the host, which relays
                if (!isHost || to == Everyone || link.Gamer.Id == to)
                    SendTo(link, frame);
        }

        byte NewId()
        {
            for (byte id = 1; ; id++)
                if (FindGamer(id) == null) return id;
        }

        NetworkGamer FindGamer(byte id)
        {
            foreach (NetworkGamer g in gamers)
                if (g.Id == id) return g;
            return null;
        }

        void AddGamer(NetworkGamer g)
        {
            gamers.Add(g);
            if (g is LocalNetworkGamer) localGamers.Add((LocalNetworkGamer)g);
            toRaise.Enqueue(() => GamerJoined?.Invoke(this, new GamerJoinedEventArgs(g)));
        }

        void RemoveGamer(NetworkGamer g)
        {
            gamers.Remove(g);
            g.IsDisposed = true;
            toRaise.Enqueue(() => GamerLeft?.Invoke(this, new GamerLeftEventArgs(g)));
        }
        #endregion

        /// <summary>Leaves the session; a host ends it for everyone.</summary>
        public void Dispose()
        {
            if (IsDisposed) return;
            if (isHost)
            {
                byte[] end = Frame(Ended, null);
                foreach (Link link in links) SendTo(link, end);
            }
            Close();
        }

        void Close()
        {
            IsDisposed = true;
            if (listener != null) listener.Stop();
            foreach (Link link in links) link.Close();
            links.Clear();
            foreach (NetworkGamer g in gamers) g.IsDisposed = true;
        }
    }
}
