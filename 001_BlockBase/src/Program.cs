using BlockData;
using BlockData.Maths;
using Melradex;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace BlockBase
{
#if WINDOWS || XBOX
    static class Program
    {
  static void Main(string[] args)
        {
            MelradexGame.CrashCatcher(new BlockBaseGame(args));
        }
    }
#endif
}
