// Stand-in for XNA 4.0's Microsoft.Xna.Framework.GamerServices gamer types (Gamer, SignedInGamer,
// SignedInGamerCollection, GamerProfile, GameDefaults, GamerPrivileges, GamerPrivilegeSetting).
// One local profile is signed in on PlayerIndex.One, gamertag from the environment variable
// XNA_GAMERTAG (default "Player"); it is not signed in to Xbox LIVE, so it has no online,
// communication or purchase privileges.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum GamerPrivilegeSetting { Blocked }

    public abstract class Gamer
    {
        static SignedInGamerCollection signedInGamers;

        /// <summary>The profiles signed in on this machine: one local, offline profile.</summary>
        public static SignedInGamerCollection SignedInGamers
        {
            get
            {
                if (signedInGamers == null)
                {
                    string tag = Environment.GetEnvironmentVariable("XNA_GAMERTAG");
                    if (string.IsNullOrEmpty(tag)) tag = "Player";
                    signedInGamers = new SignedInGamerCollection(new List<SignedInGamer> { new SignedInGamer(tag, PlayerIndex.One) });
                }
                return signedInGamers;
            }
        }

        public string Gamertag { get; internal set; }
        public object Tag { get; set; }
        public bool IsDisposed { get; internal set; }

        public GamerProfile GetProfile()
        {
            return new GamerProfile();
        }

        /// <summary>Completes on a later GamerServicesDispatcher.Update, which calls the callback on the main thread.</summary>
        public IAsyncResult BeginGetProfile(AsyncCallback callback, object asyncState)
        {
            return GamerServicesDispatcher.Post(() => GetProfile(), callback, asyncState);
        }

        public GamerProfile EndGetProfile(IAsyncResult result)
        {
            return (GamerProfile)GamerServicesDispatcher.End(result);
        }
    }

    public sealed class SignedInGamer : Gamer
    {
        internal SignedInGamer(string gamertag, PlayerIndex playerIndex)
        {
            Gamertag = gamertag;
            PlayerIndex = playerIndex;
        }

        public PlayerIndex PlayerIndex { get; private set; }
        public GameDefaults GameDefaults { get; } = new GameDefaults();
        public GamerPrivileges Privileges { get; } = new GamerPrivileges();
        /// <summary>Always false: there is no Xbox LIVE here.</summary>
        public bool IsSignedInToLive { get { return false; } }
    }

    public sealed class SignedInGamerCollection : ReadOnlyCollection<SignedInGamer>
    {
        internal SignedInGamerCollection(IList<SignedInGamer> list) : base(list) { }

        /// <summary>The gamer signed in on that pad, or null.</summary>
        public SignedInGamer this[PlayerIndex index]
        {
            get
            {
                foreach (SignedInGamer g in this)
                    if (g.PlayerIndex == index) return g;
                return null;
            }
        }
    }

    /// <summary>Privileges of a profile that is not signed in to Xbox LIVE.</summary>
    public sealed class GamerPrivileges
    {
        public bool AllowOnlineSessions { get { return false; } }
        public bool AllowPurchaseContent { get { return false; } }
        public GamerPrivilegeSetting AllowCommunication { get { return GamerPrivilegeSetting.Blocked; } }
    }

    /// <summary>Dashboard control preferences: the defaults.</summary>
    public sealed class GameDefaults
    {
        public bool InvertYAxis { get { return false; } }
        public bool MoveWithRightThumbStick { get { return false; } }
    }

    public sealed class GamerProfile
    {
        static byte[] picture;

        /// <summary>A blank 64x64 picture (grey, BMP), readable by Texture2D.FromStream.</summary>
        public Stream GetGamerPicture()
        {
            if (picture == null)
            {
                const int size = 64, pixels = 54;
                byte[] bmp = new byte[pixels + size * size * 3];
                var w = new BinaryWriter(new MemoryStream(bmp));
                w.Write((byte)'B'); w.Write((byte)'M'); w.Write(bmp.Length); w.Write(0); w.Write(pixels);
                w.Write(40); w.Write(size); w.Write(size); w.Write((short)1); w.Write((short)24);
                w.Write(0); w.Write(size * size * 3); w.Write(2835); w.Write(2835); w.Write(0); w.Write(0);
                for (int i = pixels; i < bmp.Length; i++) bmp[i] = 0x80;
                picture = bmp;
            }
            return new MemoryStream(picture, false);
        }
    }
}
