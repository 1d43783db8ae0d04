/*
 * Drives the shared game session through the trial screens, the paint shop and training setup.
 * Each test that switches Guide.IsTrialMode off does so inside a try whose finally turns it back
 * on. The save tests also run a second copy of the program in its own process with StartupHook
 * loaded into it. That hook prints the garage value and the local tank colour once content loading
 * is done, and NextStartColour parses the printed line into four floats.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BlockBase;
using BlockData;
using Maximinus;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class TrialAndPaintShopTests
    {
        readonly GameSession game;
        public TrialAndPaintShopTests(GameSession game) { this.game = game; }

        /// <summary>Moves the cursor of the 3x3 level chooser to the level with the stick, then holds A until the chooser is left.</summary>
        void ChooseLevel(int level)
        {
            // Grid is given a getter for the chooser's current selection and the target index;
            // holding Return until CHOOSE LEVEL is no longer shown confirms the choice.
            game.Grid(() => ScreenChoice.ChooseLevel.Selection, level);
            game.KeyUntil("Return", "the level chosen", () => !GameSession.MenuShown(MenusBlock.IDchooseLevel));
        }

        /// <summary>Waits until the level is loaded and the load screen gone (a load asked for before then is lost).</summary>
        void Loaded(int level)
        {
            // All four conditions must hold at once: the index matches, level data is not loading,
            // and the load screen is both disabled and finished.
            game.WaitFor("level " + level, () => Updates.CurrentLevelIndex == level && !LevelData.Loading && !LoadScreen.Enabled && LoadScreen.Finished, 120);
        }

        void Shows(int menu, string what) { game.WaitFor(what, () => GameSession.MenuShown(menu), 20); }

        [Fact]
        public void InTrialPaintShopAndOnlineDeathmatchShowTheTrialScreenWhichClosesItselfOncePurchased()
        {
            game.ToMainMenu();
            game.Choose("BUTTONmainGarage");
            Shows(MenusBlock.IDerrorTrial, "the TRIAL screen from PAINT SHOP");
            game.Choose("BUTTONcancelErrorTrial");
            Shows(MenusBlock.IDmain, "the main menu");

            game.Choose("BUTTONmainDeathMatch");
            Shows(MenusBlock.IDerrorTrial, "the TRIAL screen from ONLINE DEATHMATCH");
            // Thirty frames later the screen must still be up, so it does not close by itself
            // while trial mode stays on.
            game.Frames(30);
            Assert.True(GameSession.MenuShown(MenusBlock.IDerrorTrial));
            try
            {
                // Only trial mode is switched off and no key is pressed, yet the main menu must
                // come back; the finally restores trial mode for later tests on the shared
                // session.
                Guide.IsTrialMode = false;
                Shows(MenusBlock.IDmain, "the TRIAL screen to close itself");
            }
            finally { Guide.IsTrialMode = true; }
        }

        [Fact]
        public void InTrialLevelsOtherThan0124ShowTheTrialLevelScreenWhichClosesItselfOncePurchased()
        {
            game.ToMainMenu();
            game.Choose("BUTTONmainTraining");
            Shows(MenusBlock.IDchooseLevel, "CHOOSE LEVEL");
            var restricted = typeof(MenusBlock).GetMethod("LevelIsRestricted", BindingFlags.NonPublic | BindingFlags.Static);
            // LevelIsRestricted is private static, so it is called by reflection with a null
            // target; of levels 0 to 8 exactly 3, 5, 6, 7 and 8 must be restricted, which leaves
            // 0, 1, 2 and 4 open.
            Assert.Equal(new[] { 3, 5, 6, 7, 8 }, Enumerable.Range(0, 9).Where(level => (bool)restricted.Invoke(null, new object[] { level })));
            ChooseLevel(3);
            Shows(MenusBlock.IDerrorTrialLevel, "the trial-level screen");
            try
            {
                Guide.IsTrialMode = false;
                Shows(MenusBlock.IDchooseLevel, "the trial-level screen to close itself");
            }
            finally { Guide.IsTrialMode = true; }
        }

        [Fact]
        public void PurchaseShownOnlyInTrialLeadsToThePurchaseError()
        {
            game.ToMainMenu();
            game.Choose("BUTTONmainPurchase");
            Shows(MenusBlock.IDerrorPurchase, "the purchase error screen");
            game.Choose("BUTTONcancelErrorPurchase");
            Shows(MenusBlock.IDmain, "the main menu");

            // Keeps the PURCHASE button object itself, skipping null slots, so its Selectable flag
            // can be polled after trial mode is switched off.
            MenusBlock.Button purchase = MenusBlock.CurrentMenu.buttons.Find(b => b != null && b.ID == GameSession.Button("BUTTONmainPurchase"));
            Assert.True(purchase.Selectable);
            try
            {
                Guide.IsTrialMode = false;
                game.WaitFor("PURCHASE to be hidden", () => !purchase.Selectable, 10);
            }
            finally { Guide.IsTrialMode = true; }
        }

        [Fact]
        public void PurchasedPaintShopStickRecoloursTheTankAndLeavingSavesTheByteThatTheNextStartReadsBack()
        {
            game.ToMainMenu();
            string save = Path.Combine(GameSession.SaveDir, "save.dat");
            // Deleting any old save first means the one-byte file waited for below can only come
            // from leaving the paint shop in this test.
            File.Delete(save);
            try
            {
                Guide.IsTrialMode = false;
                // Set on the game thread so the paint shop starts from a known value, 2/7 (about
                // 0.2857).
                game.OnGameThread(() => MenusBlock.Garage.ColorChosen = 2f / 7f);
                game.Choose("BUTTONmainGarage");
                Shows(MenusBlock.IDgarage, "the paint shop");

                // Holding d must push the value at least 0.1 past the start, to about 0.3857 or
                // more.
                game.KeyUntil("d", "the colour moved on", () => MenusBlock.Garage.ColorChosen >= 2f / 7f + 0.1f);
                float chosen = MenusBlock.Garage.ColorChosen;
                Assert.InRange(chosen, 2f / 7f + 0.1f, 1f);
                // The chosen ratio must reach both the local tank's entry in Tank.Colors and the
                // TankColors shader parameter, which is read on the game thread.
                Vector3 colour = MenusBlock.Garage.ColorByRatioStatic(chosen).ToVector3();
                Assert.Equal(colour, Tank.Colors[Player.LocalPlayer.Index]);
                Vector3[] sent = null;
                game.OnGameThread(() => sent = Draws.Effect.Parameters["TankColors"].GetValueVector3Array());
                Assert.Equal(colour, sent[Player.LocalPlayer.Index]);

                game.KeyUntil("BackSpace", "the main menu", () => GameSession.MenuShown(MenusBlock.IDmain), 20);
                game.WaitFor("the save", () => File.Exists(save) && File.ReadAllBytes(save).Length == 1, 20);
                byte saved = File.ReadAllBytes(save)[0];
                // The byte is the ratio times 255, truncated: 0.3857 gives 98.36, so 98. Read
                // back, that is 98/255, about 0.3843, so the next start is checked against saved /
                // 255f rather than against the chosen value.
                Assert.Equal((byte)(chosen * 255), saved);

                float[] read = NextStartColour(GameSession.SaveDir);
                Assert.Equal(saved / 255f, read[0]);
                Assert.Equal(MenusBlock.Garage.ColorByRatioStatic(saved / 255f).ToVector3(), new Vector3(read[1], read[2], read[3]));
            }
            finally { Guide.IsTrialMode = true; }
        }

        [Fact]
        public void WithNoSavedByteTheNextStartKeepsTheDefaultRed()
        {
            string empty = Path.Combine(GameSession.SaveDir, "empty");
            Directory.CreateDirectory(empty);
            float[] read = NextStartColour(empty);
            // With no saved byte, the next start keeps 2/7 and the colour (1, 0, 0).
            Assert.Equal(2f / 7f, read[0]);
            Assert.Equal(new Vector3(1, 0, 0), new Vector3(read[1], read[2], read[3]));
        }

        [Fact]
        public void PurchasedTrainingOpensEveryLevelAndOffersTheBotModeChoiceWhereSuperHardcoreSetsTheLoneWolfMode()
        {
            game.ToMainMenu();
            try
            {
                Guide.IsTrialMode = false;
                // Cleared first, so the assertion at the end can only pass if choosing LONE WOLF
                // set it.
                game.OnGameThread(() => Bot.SuperHardcorePlayerVersusBots = false);
                game.Choose("BUTTONmainTraining");
                Shows(MenusBlock.IDchooseLevel, "CHOOSE LEVEL");
                ChooseLevel(5);
                Shows(MenusBlock.IDchooseBotCount, "HOW MANY BOTS?");
                game.KeyUntil("Return", "TRAINING MODE", () => GameSession.MenuShown(MenusBlock.IDchooseBotMode), 20);
                game.Choose("BUTTONbotModeLoneWolf");
                Loaded(5);
                Assert.True(Bot.SuperHardcorePlayerVersusBots);
            }
            finally { Guide.IsTrialMode = true; }
        }

        /// <summary>
        /// Starts the real program (dotnet BlocksAndTanks.dll) on this display with the save folder given, and
        /// returns the garage value and the local tank colour it holds once its ContentLoad has finished, as
        /// StartupHook (below) reports them.
        /// </summary>
        static float[] NextStartColour(string saveDir)
        {
            var start = new ProcessStartInfo("dotnet", "BlocksAndTanks.dll")
            {
                WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true
            };
            // The child gets the save folder through this variable, and the startup hook names the
            // test assembly, so StartupHook.Initialize runs inside the child.
            start.Environment["BLOCKSANDTANKS_SAVE_DIR"] = saveDir;
            start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(StartupHook).Assembly.Location;
            using (Process child = Process.Start(start))
            {
                // Whatever happens, the child and its process tree are killed and waited on for up
                // to 10 seconds, so no copy of the program outlives the test.
                try
                {
                    var line = child.StandardOutput.ReadLineAsync();
                    // Each line gets up to 180 seconds; the loop ends on a timeout, at the end of
                    // the output (null), or at the first line carrying the prefix.
                    for (string l; line.Wait(TimeSpan.FromSeconds(180)) && (l = line.Result) != null; line = child.StandardOutput.ReadLineAsync())
                        if (l.StartsWith(StartupHook.Prefix))
                            return Array.ConvertAll(l.Substring(StartupHook.Prefix.Length).Split(' '), v => float.Parse(v, CultureInfo.InvariantCulture));
                    Assert.Fail("The program did not report its colour");
                    return null;
                }
                finally { child.Kill(true); child.WaitForExit(10000); }
            }
        }
    }
}

/// <summary>
/// Loaded into the program started by NextStartColour through DOTNET_STARTUP_HOOKS: once the program's
/// ContentLoad has finished, prints the garage value and the local tank colour it read.
/// </summary>
internal class StartupHook
{
    /// <summary>
    /// Shared by the line the hook prints and the parser in NextStartColour.
    /// </summary>
    internal const string Prefix = "saved colour: ";

    public static void Initialize()
    {
        // The wait runs on a background thread, so Initialize returns at once and the program goes
        // on starting; as a background thread it does not keep the process alive.
        new Thread(() =>
        {
            while (!MaximinusGame.ContentLoadFinished) Thread.Sleep(20);
            Vector3 c = Tank.Colors[Player.LocalPlayer.Index];
            // The round-trip format with the invariant culture lets float.Parse recover the exact
            // values, which the exact equality checks against saved / 255f need.
            Console.WriteLine(Prefix + string.Join(" ", Array.ConvertAll(new[] { MenusBlock.Garage.ColorChosen, c.X, c.Y, c.Z },
                v => v.ToString("R", CultureInfo.InvariantCulture))));
        }) { IsBackground = true }.Start();
    }
}
