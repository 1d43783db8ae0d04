/*
 * Exposes the multiplayer session's shared settings (level, duration choice, game state,
 * countdown, protocol and sub-version) as static properties backed by numbered slots of
 * Utils.SessionProperties. Getters fall back to 0 or StateT.None when the session is not OK or the
 * slot is null, while setters return early on non-hosts and swallow any exception from the write.
 * DebugSettings packs three small indices into a single slot on the host and unpacks it on each
 * caller of Sync. ComputeSecondsRemaining turns the chosen duration and elapsed game time into a
 * countdown.
 */
#define UDPxx
#define NO_SERVICEBUS

using System ;
using System.Linq ;
using Microsoft.Xna.Framework.Net ;
using Microsoft.Xna.Framework.GamerServices ;
using LibMaximinus.LibClient ;
using LibMaximinus.Networking ;
using LibMaximinus ;
using BlockBase ;
using Maximinus;
using static BlockBase.MenusBlock ;
using BlockData ;
using System.Diagnostics;
using Maximinus.Networking;
using Utils = Maximinus.Networking.Utils;


namespace BlockBase
{
    public class NetGame
    {
        public const int latestProtocolVersion = 0;
        /// <summary>
        /// maxVersion is one past latestProtocolVersion, so it is currently 1.
        /// </summary>
        public enum NetProtocolVersion { maxVersion = latestProtocolVersion + 1 }
        public const char SubVersionAsChar = '4';

        public static int LocalProtocolVersion = 0;
        public static int AutomaticFrameBetweenPackets = 3;

        public class FrameBetweenPackets
        {
            /// <summary>
            /// Index 0 is the automatic mode, so the -1 there is never returned; Value reads
            /// AutomaticFrameBetweenPackets instead (3 by default). Index 2 gives 2, and Switch
            /// wraps from index 6 back to 0.
            /// </summary>
            static readonly int[] values = { -1, 1, 2, 3, 4, 5, 6 };
            public static int Index=0;
            public static int Value { get { return IsAutomatic ? AutomaticFrameBetweenPackets : values[Index]; } }
            public static bool IsAutomatic { get { return Index == 0; } }

            public static void Switch() { Index = (Index + 1) % values.Length; }
        }

        public const int IndexLevel = 0;
        public const int IndexDurationIndex = 1;
        public const int IndexState = 2;
        public const int IndexSecondsRemaining = 3;
        public const int IndexSubVersion = 4;
        public const int IndexDebugSettings = 6;
        public const int IndexProtocolVersion = 7;

        public static StateT PreviousState;

        public static bool IsNetworkGame=false;

        public static bool IsNetGameEndedByUserRequestNotError = false;

        // modifier must be in sync
        public class DebugSettings
        {
            // 3bits for the quality
            // 3 bits for the frame between packets
            const int bitsPerItem = 3;
            /// <summary>
            /// Each packed field gets a stride of 8, so quality and frame index must each stay
            /// below 8 or they spill into the next field; the frame table has 7 entries, so its
            /// index fits.
            /// </summary>
            const int maxValuePerItem = 1 << bitsPerItem;
            const int startNetQuality = 1;
            /// <summary>
            /// Strides are 1, 8 and 64, so the packed value is quality + frameIndex*8 + mgIndex*64.
            /// </summary>
            const int startFrameBetweenPackets = maxValuePerItem * startNetQuality;
            const int startMGdamage = maxValuePerItem * startFrameBetweenPackets;


            public static void Sync()
            {
                // checks for receive on event only
                if (Utils.LocalNetworkGamer.IsHost)
                {
                    int sessionProperty = 0;

                    sessionProperty  += (int)Utils.SimulatedQuality      * startNetQuality;
                    sessionProperty  += NetGame.FrameBetweenPackets.Index      * startFrameBetweenPackets;
                    sessionProperty  += Gun.MGdamage.Index * startMGdamage;

                    // The slot is written only when it is still empty or differs from the packed
                    // value, so an unchanged setting is not reassigned on every call.
                    if (Utils.SessionProperties[IndexDebugSettings] == null || Utils.SessionProperties[IndexDebugSettings].Value != sessionProperty)
                    {
                        Utils.SessionProperties[IndexDebugSettings] = sessionProperty;
                    }
                }

                // Until the host has written the slot there is nothing to decode, so non-hosts
                // stop here.
                if (!Utils.SessionProperties[IndexDebugSettings].HasValue)
                    return;

                int value = Utils.SessionProperties[IndexDebugSettings].Value;

                // Unpacking goes from the largest stride down. Example: 90 gives mg 90/64 = 1,
                // remainder 26; fbp 26/8 = 3, remainder 2; nq 2/1 = 2, leaving intZero at 0.
                int mg = value / startMGdamage; value -= mg * startMGdamage;
                int fbp = value / startFrameBetweenPackets; value -= fbp * startFrameBetweenPackets;
                int nq = value / startNetQuality; value -= nq * startNetQuality;
                int intZero = value;

                // The host runs this decode too, so its own values round-trip; each field is
                // assigned only when it differs from the decoded one.
                if (Gun.MGdamage.Index != mg) { Gun.MGdamage.Index = mg; }
                if (NetGame.FrameBetweenPackets.Index != fbp) { NetGame.FrameBetweenPackets.Index = fbp; }
                if ((int)Utils.SimulatedQuality != nq) { Utils.SimulatedQuality = (Utils.NetSimulatedQuality)nq; }
            }
        }

        public enum StateT { None = 0, PreGame=1,Loading, HostIsAlone, Playing, PostGame }

        /// <summary>
        /// A host waiting alone in the session also counts as playing.
        /// </summary>
        public static bool IsPlaying { get { return State == StateT.Playing || State == StateT.HostIsAlone; } }

        /// <summary>
        /// Every player's network link is dissociated before the session is disposed, and the flag
        /// records whether the end was requested or caused by an error.
        /// </summary>
        public static void RequestEndSession(bool isUserRequestAndNotError)
        {
            foreach (var instance in Player.Instances)
            {
                    instance.NetPlayer.Dissociate();
            }

            IsNetGameEndedByUserRequestNotError = isUserRequestAndNotError;
            Utils.DisposeSession();
        }
        
        public static StateT State
        {
            get { return Utils.SessionOK && Utils.SessionProperties[IndexState] != null ? (StateT)Utils.SessionProperties[IndexState].Value : StateT.None; }
            set
            {
                if (!Utils.IsHost)
                    return;
                try
                {
                    Utils.SessionProperties[IndexState] = (int)value;
                }
                catch (Exception)
                { }
            }
        }
        public static int Level
        {
            get { return Utils.SessionOK && Utils.SessionProperties[IndexLevel] != null ? Utils.SessionProperties[IndexLevel].Value : 0; }
            set
            {
                if (!Utils.IsHost)
                    return;

                try
                {
                    Utils.SessionProperties[IndexLevel] = value;
                }
                catch (Exception)
                { }
            }
        }

        public static int DurationIndex
        {
            get { return Utils.SessionOK && Utils.SessionProperties[IndexDurationIndex] != null ? Utils.SessionProperties[IndexDurationIndex].Value : 0; }
            set
            {
                if (!Utils.IsHost)
                    return;

                try
                {
                    Utils.SessionProperties[IndexDurationIndex] = value;
                }
                catch (Exception)
                { }
            }
        }
        public static int SecondsRemainingAdvertised
        {
            get { return Utils.SessionOK && Utils.SessionProperties[IndexSecondsRemaining] != null ? Utils.SessionProperties[IndexSecondsRemaining].Value : 0; }
            set
            {
                if (!Utils.IsHost)
                    return;
                try
                {
                    Utils.SessionProperties[IndexSecondsRemaining] = value;
                }
                catch (Exception)
                { }
            }
        }
        public static int HostProtocolVersion
        {
            get { return Utils.SessionOK && Utils.SessionProperties[IndexProtocolVersion] != null ? Utils.SessionProperties[IndexProtocolVersion].Value : 0; }
            set
            {
                if (!Utils.IsHost)
                    return;
                try
                {
                    Utils.SessionProperties[IndexProtocolVersion] = value;
                }
                catch (Exception)
                { }
            }
        }
        public static int SubVersionProperty
        {
            set
            {
                if (!Utils.IsHost)
                    return;
                try
                {
                    Utils.SessionProperties[IndexSubVersion] = value;
                }
                catch (Exception)
                { }
            }
        }

        public static int ComputeSecondsRemaining
        {
            get
            {
                // A network game uses the selected duration entry in minutes times 60; otherwise
                // free roam gets 3600 seconds and any other game 180. Example: a 5-minute entry
                // with 100 seconds elapsed gives 300 - 100 = 200, and the result is clamped so it
                // never goes below 0.
                int totalNeeded = IsNetworkGame ? RenderCallbacks.GameSettings.durationMinutes[NetGame.DurationIndex] * 60 : (IsFreeRoam ? 60*60 : 60*3);
                
                // if local computer for the network session slow, might not update often enough
                return Math.Max(0, totalNeeded - (int)Updates.Time.CurrentTime);
            }
        }
        public static bool IsFreeRoam = false;
    }
}
