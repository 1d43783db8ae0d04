// Stand-in for XNA 4.0's Microsoft.Xna.Framework.Net small types: SendDataOptions,
// NetworkSessionType, NetworkSessionEndReason, the event-argument classes, GamerCollection,
// NetworkSessionProperties, AvailableNetworkSession(Collection), QualityOfService and the
// exceptions that a failed create, find or join raises.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    [Flags]
    public enum SendDataOptions { Reliable = 1, InOrder = 2 }

    public enum NetworkSessionType { SystemLink = 1, PlayerMatch = 2 }

    public enum NetworkSessionEndReason { HostEndedSession, Disconnected }

    public class GamerJoinedEventArgs : EventArgs
    {
        public GamerJoinedEventArgs(NetworkGamer gamer) { Gamer = gamer; }
        public NetworkGamer Gamer { get; private set; }
    }

    public class GamerLeftEventArgs : EventArgs
    {
        public GamerLeftEventArgs(NetworkGamer gamer) { Gamer = gamer; }
        public NetworkGamer Gamer { get; private set; }
    }

    public class NetworkSessionEndedEventArgs : EventArgs
    {
        public NetworkSessionEndedEventArgs(NetworkSessionEndReason endReason) { EndReason = endReason; }
        public NetworkSessionEndReason EndReason { get; private set; }
    }

    /// <summary>A live, read-only view of a session's gamers: the same objects every frame.</summary>
    public class GamerCollection<T> : ReadOnlyCollection<T> where T : Gamer
    {
        public GamerCollection(IList<T> list) : base(list) { }
    }

    /// <summary>Eight integer slots that the host writes and every peer and searcher reads.</summary>
    public class NetworkSessionProperties
    {
        internal const int Count = 8;
        readonly int?[] values = new int?[Count];
        readonly Func<bool> canWrite;

        internal NetworkSessionProperties(Func<bool> canWrite) { this.canWrite = canWrite; }

        /// <summary>Set by each local write, cleared when the session has sent the values.</summary>
        internal bool Changed;

        public int? this[int index]
        {
            get { return values[index]; }
            set
            {
                if (!canWrite()) throw new InvalidOperationException("Only the host of a session can set its properties.");
                if (values[index] != value) { values[index] = value; Changed = true; }
            }
        }

        internal void Write(System.IO.BinaryWriter w)
        {
            foreach (int? v in values) { w.Write(v.HasValue); w.Write(v.GetValueOrDefault()); }
        }

        internal void Read(System.IO.BinaryReader r)
        {
            for (int i = 0; i < Count; i++) { bool has = r.ReadBoolean(); int v = r.ReadInt32(); values[i] = has ? v : (int?)null; }
        }
    }

    public sealed class QualityOfService
    {
        internal QualityOfService(TimeSpan roundtrip) { AverageRoundtripTime = roundtrip; }
        /// <summary>
        /// True: the search measured the round trip to the host, its probe answered in the host's
        /// Update as a ping is.
        /// </summary>
        public bool IsAvailable { get { return true; } }
        public TimeSpan AverageRoundtripTime { get; private set; }
    }

    /// <summary>A session found by NetworkSession.Find: the host's answer to the probe.</summary>
    public sealed class AvailableNetworkSession
    {
        internal int Port;
        internal int MaxGamers;

        public string HostGamertag { get; internal set; }
        public int CurrentGamerCount { get; internal set; }
        public int OpenPublicGamerSlots { get { return Math.Max(0, MaxGamers - CurrentGamerCount); } }
        public NetworkSessionProperties SessionProperties { get; internal set; }
        public QualityOfService QualityOfService { get; internal set; }
    }

    public sealed class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>
    {
        public AvailableNetworkSessionCollection(IList<AvailableNetworkSession> list) : base(list) { }
    }

    public class NetworkException : Exception
    {
        public NetworkException(string message) : base(message) { }
    }

    /// <summary>Xbox LIVE (PlayerMatch) is not available on this machine.</summary>
    public class NetworkNotAvailableException : NetworkException
    {
        public NetworkNotAvailableException(string message) : base(message) { }
    }

    /// <summary>The host refused the join (session full), or could not be reached.</summary>
    public class NetworkSessionJoinException : NetworkException
    {
        public NetworkSessionJoinException(string message) : base(message) { }
    }
}
