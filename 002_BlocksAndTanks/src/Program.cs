/*
 * Program entry point that passes a BlockBaseGame, built from the command-line arguments, to
 * MaximinusGame.CrashCatcher.
 */
using Maximinus;
using BlockBase;

namespace BlocksAndTanks
{
    static class Program
    {
        static void Main(string[] args)
        {
            MaximinusGame.CrashCatcher(new BlockBaseGame(args));
        }
    }
}
