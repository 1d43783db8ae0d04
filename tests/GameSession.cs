using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using BlockBase;
using BlockData;
using Maximinus;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The real program, started once for the whole test run the way Main starts it (BlockBaseGame in its
    /// game loop), on a thread of its own, in a real window on the test's X display. Keys are typed into
    /// that window with xdotool, so they go through the engine's keyboard-as-pad input like a user's.
    /// </summary>
    public sealed class GameSession : IDisposable
    {
        public static readonly string SaveDir = Path.Combine(Path.GetTempPath(), "blocksandtanks-tests-" + Environment.ProcessId);
        public BlockBaseGame Game { get; private set; }
        readonly Thread thread;
        readonly ConcurrentQueue<Action> onGameThread = new ConcurrentQueue<Action>();
        Exception crash;
        string window;
        public bool StartedUnderPressA { get; private set; }

        public GameSession()
        {
            Directory.CreateDirectory(SaveDir);
            Environment.SetEnvironmentVariable("BLOCKSANDTANKS_SAVE_DIR", SaveDir);
            thread = new Thread(() =>
            {
                try
                {
                    Game = new BlockBaseGame(new string[0]);
                    Game.Components.Add(new Runner(Game, onGameThread));
                    Game.Run();
                }
                catch (Exception e) { crash = e; }
            }) { IsBackground = true };
            thread.Start();
            WaitFor("the intro level under PRESS A", () => Updates.IsIntro && LevelData.ReadyForDisplay && !LevelData.Loading
                && MaximinusGame.SplashAlmostFinished, 180);
            StartedUnderPressA = MenuShown(MenusBlock.IDpressA) && !MaximinusGame.Input.PadIndexFound;
        }

        /// <summary>Runs code on the game's thread, in the game's update, and waits for it.</summary>
        public void OnGameThread(Action action)
        {
            bool done = false;
            onGameThread.Enqueue(() => { action(); done = true; });
            WaitFor("the game thread", () => done, 30);
        }

        /// <summary>What a player's QUIT TO MAIN MENU does from anywhere, then the pad claimed and the main menu shown.</summary>
        public void ToMainMenu()
        {
            // A load asked for while the curtain is still closed would be dropped: let a running load end first.
            WaitFor("the load screen to end", () => !LoadScreen.Enabled && LoadScreen.Finished, 120);
            if (!Updates.IsIntro || LevelData.Loading)
            {
                OnGameThread(() => { NetGame.RequestEndSession(true); LoadScreen.InitiateLoad(Updates.IntroLevelIndex); });
                WaitFor("the intro level", () => Updates.IsIntro && !LevelData.Loading && !LoadScreen.Enabled && LoadScreen.Finished, 120);
            }
            if (!MaximinusGame.Input.PadIndexFound) KeyUntil("Return", "the pad claimed", () => MaximinusGame.Input.PadIndexFound);
            OnGameThread(() => MenusBlock.ChangeMenu(MenusBlock.IDmain));
            WaitFor("the main menu", () => MenuShown(MenusBlock.IDmain));
        }

        /// <summary>Runs on the game's thread at the start of each update while set.</summary>
        public static volatile Action EachUpdate;

        class Runner : DrawableGameComponent
        {
            public static volatile int Loops;
            readonly ConcurrentQueue<Action> actions;
            public Runner(Microsoft.Xna.Framework.Game game, ConcurrentQueue<Action> actions) : base(game) { this.actions = actions; }
            public override void Update(GameTime gameTime)
            {
                while (actions.TryDequeue(out Action action)) action();
                EachUpdate?.Invoke();
            }
            // One draw per pass of the game loop, whose start reads the window's key events.
            public override void Draw(GameTime gameTime) { Loops++; }
        }

        public static int CurrentMenuId
        {
            get { return (int)typeof(MenusBlock).GetField("currentMenuIndex", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        }

        public static bool MenuShown(int id) { return GUI.Menus.Enabled && CurrentMenuId == id; }

        /// <summary>Polls until the condition holds, failing the test past the timeout or if the game died.</summary>
        public void WaitFor(string what, Func<bool> condition, double seconds = 60)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                if (crash != null) throw new Exception("The game ended with an exception", crash);
                try { if (condition()) return; } catch (NullReferenceException) { }
                if (clock.Elapsed.TotalSeconds > seconds) Assert.Fail("Timed out waiting for " + what + " (menu " + CurrentMenuId + (GUI.Menus.Enabled ? " shown)" : " hidden)"));
                Thread.Sleep(50);
            }
        }

        /// <summary>Lets the game run the given number of update frames.</summary>
        public void Frames(int count)
        {
            int target = MaximinusGame.CurrentFrame + count;
            WaitFor(count + " frames", () => MaximinusGame.CurrentFrame >= target, 30 + count);
        }

        /// <summary>Holds a key (an X key name, e.g. Return) for a few frames, then releases it.</summary>
        public void Press(string key, int frames = 3)
        {
            Xdotool("keydown " + key);
            Loops(2);
            Frames(frames);
            Xdotool("keyup " + key);
            Loops(2);
            Frames(3);
        }

        /// <summary>Holds a key until the game shows its effect.</summary>
        public void KeyUntil(string key, string what, Func<bool> done, double seconds = 10)
        {
            Xdotool("keydown " + key);
            try { WaitFor(what, done, seconds); }
            finally { Xdotool("keyup " + key); Frames(3); }
        }

        /// <summary>Holds a key while checking something in the game's update.</summary>
        public void Hold(string key, Action check)
        {
            Xdotool("keydown " + key);
            try
            {
                Frames(5);
                OnGameThread(check);
            }
            finally { Xdotool("keyup " + key); Frames(3); }
        }

        /// <summary>The ID of the game's menu button of that name (MenusBlock.BUTTONxxx).</summary>
        public static int Button(string field)
        {
            return (int)typeof(MenusBlock).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>The ID of the current menu's selected entry (-1 on a separator).</summary>
        public static int SelectedButton
        {
            get
            {
                MenusBlock.Menu menu = MenusBlock.CurrentMenu;
                var b = menu.buttons[(int)typeof(MenusBlock.Menu).GetField("selection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(menu)];
                return b == null ? -1 : b.ID;
            }
        }

        /// <summary>Moves the current menu's selection down with S to the button, as a user does, then presses A.</summary>
        public void Choose(string field) { Choose(Button(field)); }

        public void Choose(int button)
        {
            WaitFor("the load screen gone", () => LoadScreen.Transition == 0, 30); // menus take no A before
            for (int i = 0; SelectedButton != button; i++)
            {
                Assert.True(i < 30, "no button " + button + " in the menu");
                int was = SelectedButton;
                Frames(10);
                KeyUntil("s", "the selection to move", () => SelectedButton != was);
            }
            WaitFor("button " + button + " selectable", () => MenusBlock.CurrentMenu.buttons.Exists(b => b != null && b.ID == button && b.Selectable), 10);
            Frames(10);
            // A button's action leaves the menu shown (another menu, menus closed, a load) or changes the game's state.
            int menu = CurrentMenuId;
            NetGame.StateT state = NetGame.State;
            KeyUntil("Return", "button " + button + " to act", () => !MenuShown(menu) || NetGame.State != state);
        }

        /// <summary>Moves a grid chooser's cursor (columns wide) with the left stick to the index.</summary>
        public void Grid(Func<int> selection, int index, int columns = 3)
        {
            for (int i = 0; selection() != index; i++)
            {
                Assert.True(i < 20, "the grid cursor did not reach " + index);
                int was = selection(), rows = index / columns - was / columns;
                KeyUntil(rows != 0 ? (rows < 0 ? "w" : "s") : (was > index ? "a" : "d"), "the cursor to move", () => selection() != was);
            }
        }

        /// <summary>RB (C) until the local gun is the wanted one, checking the order Mortar, MG, Builder.</summary>
        public void SwitchTo(Gun.Type wanted)
        {
            while (Player.LocalPlayer.gun.type != wanted)
            {
                var next = (Gun.Type)(((int)Player.LocalPlayer.gun.type + 1) % 3);
                Frames(20);
                KeyUntil("c", "the " + next, () => Player.LocalPlayer.gun.type == next);
            }
        }

        /// <summary>Waits for passes of the game loop: a late game runs several updates in one pass, between two reads of the keys.</summary>
        void Loops(int count)
        {
            int target = Runner.Loops + count;
            WaitFor(count + " passes of the game loop", () => Runner.Loops >= target, 30 + count);
        }

        void Xdotool(string args)
        {
            if (window == null)
                WaitFor("the game window", () => (window = Run("xdotool", "search --pid " + Environment.ProcessId + " --name TODO_GAME_NAME_TANK").Split('\n')[0].Trim()) != "", 30);
            Run("xdotool", "windowfocus --sync " + window);
            Run("xdotool", args);
        }

        static string Run(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true });
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        public void Dispose()
        {
            if (Game != null) Game.Exit();
            thread.Join(10000);
        }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameSession> { }
}
