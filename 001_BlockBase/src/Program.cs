using BlockData;
using Maximinus;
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
            MaximinusGame.CrashCatcher(new BlockBaseGame(args));
        }
    }
#endif
}
