// Stand-in for XNA 4.0's Microsoft.Xna.Framework.Net.NetworkGamer and LocalNetworkGamer: a
// session member with a byte id that is stable while it stays and its measured round trip; the
// local gamer sends (a broadcast also reaches itself) and receives one packet per ReceiveData.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public class NetworkGamer : Gamer
    {
        internal NetworkGamer(NetworkSession session, byte id, string gamertag, bool isHost)
        {
            Session = session;
            Id = id;
            Gamertag = gamertag;
            IsHost = isHost;
        }

        internal NetworkSession Session;
        public byte Id { get; private set; }
        public bool IsHost { get; private set; }
        public virtual bool IsLocal { get { return false; } }
        /// <summary>False: there is no voice chat.</summary>
        public bool IsTalking { get { return false; } }
        /// <summary>
        /// The smoothed round trip to this gamer, measured by the session's pings (a joiner's to
        /// another joiner goes through the host: both legs); zero for the local gamer and until the
        /// first ping has come back.
        /// </summary>
        public TimeSpan RoundtripTime { get; internal set; }
    }

    public sealed class LocalNetworkGamer : NetworkGamer
    {
        struct Packet { public byte[] Data; public NetworkGamer Sender; }
        readonly Queue<Packet> inbox = new Queue<Packet>();

        internal LocalNetworkGamer(NetworkSession session, byte id, string gamertag, bool isHost)
            : base(session, id, gamertag, isHost) { }

        public override bool IsLocal { get { return true; } }

        public bool IsDataAvailable { get { return inbox.Count > 0; } }

        /// <summary>Loads the oldest packet into the reader (replacing its contents) and returns its length.</summary>
        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            if (inbox.Count == 0) throw new InvalidOperationException("No packet is available.");
            Packet p = inbox.Dequeue();
            data.Load(p.Data);
            sender = p.Sender;
            return p.Data.Length;
        }

        /// <summary>Sends to every gamer in the session, this one included; the writer is cleared.</summary>
        public void SendData(PacketWriter data, SendDataOptions options)
        {
            Session.Send(data.TakeBytes(), options, null);
        }

        /// <summary>Sends to one gamer; the writer is cleared.</summary>
        public void SendData(PacketWriter data, SendDataOptions options, NetworkGamer recipient)
        {
            if (recipient == null) throw new ArgumentNullException("recipient");
            Session.Send(data.TakeBytes(), options, recipient);
        }

        /// <summary>No voice chat here: nothing to enable.</summary>
        public void EnableSendVoice(NetworkGamer remoteGamer, bool enable) { }

        internal void Enqueue(byte[] data, NetworkGamer sender)
        {
            inbox.Enqueue(new Packet { Data = data, Sender = sender });
        }
    }
}
