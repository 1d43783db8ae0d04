// Stand-in for the engine's licence checks, Maximinus.Trial: the trial state comes from XNA's
// Guide.IsTrialMode and the rights from the profile signed in on the pad (XnaServices stand-ins).
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace Maximinus
{
    public static class Trial
    {
        /// <summary>The title runs as the unpaid trial.</summary>
        public static bool IsTrial { get { return Guide.IsTrialMode; } }

        /// <summary>Trial, and the gamer on that pad is signed in to Xbox LIVE and may buy.</summary>
        public static bool IsTrialAndCanPurchase(PlayerIndex player)
        {
            SignedInGamer gamer = Gamer.SignedInGamers[player];
            return Guide.IsTrialMode && gamer != null && gamer.IsSignedInToLive && gamer.Privileges.AllowPurchaseContent;
        }

        /// <summary>The gamer on that pad is signed in to Xbox LIVE and may play online.</summary>
        public static bool UserAllowOnlineSessions(PlayerIndex player)
        {
            SignedInGamer gamer = Gamer.SignedInGamers[player];
            return gamer != null && gamer.IsSignedInToLive && gamer.Privileges.AllowOnlineSessions;
        }
    }
}
