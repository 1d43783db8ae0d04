using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BlockBase;
using BlockData;
using Maximinus;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Offline play (issue 9): training against bots and free-roam from the main menu, and what a player
    /// does in a game, driven with the keys of the README through the game's own menus, guns and rules.
    /// </summary>
    [Collection("game")]
    public class OfflineTests
    {
        readonly GameSession game;
        public OfflineTests(GameSession game) { this.game = game; }

        static Player Local { get { return Player.LocalPlayer; } }

        [Fact]
        public void TrainingGoesFromLevelChoiceAndBotCountToAGameOnGroundThenGameOverRestartAndMainMenu()
        {
            game.ToMainMenu();
            game.Choose("BUTTONmainTraining");
            game.WaitFor("CHOOSE LEVEL", () => GameSession.MenuShown(MenusBlock.IDchooseLevel), 10);
            Assert.False(NetGame.IsFreeRoam);
            game.Grid(() => ScreenChoice.ChooseLevel.Selection, 1);
            game.KeyUntil("Return", "HOW MANY BOTS", () => GameSession.MenuShown(MenusBlock.IDchooseBotCount));
            game.Grid(() => ScreenChoice.ChooseBots.Selection, 1, 7);
            // The bots neither drive nor fire until the landing is checked: a driving bot rams the player's tank (tanks
            // within the collision radius push each other, through the rim too), and a cannon shot at one bot kills whatever it meets.
            game.OnGameThread(() => { Movement.BotEnabled = false; Movement.BotFireEnabled = false; });
            // Every tank drops at once from a random column, and tanks within the collision radius push each other
            // apart in mid-air, hard enough to throw one over the rim: on the first update of the drop, a bot that
            // spawned that close to the player is moved 12 blocks off on both axes towards the middle.
            OnFirstUpdateOfTheDrop(1, () =>
            {
                Vector3 me = Local.Movement.StateSimulation.position;
                foreach (Player bot in Player.Instances.Where(p => !p.IsTheLocalPlayer && Vector2.Distance(new Vector2(p.Movement.StateSimulation.position.X,
                    p.Movement.StateSimulation.position.Z), new Vector2(me.X, me.Z)) < Tank.Collision_TankTank_SphereRadius))
                    bot.Movement.StateSimulation.position = new Vector3(me.X < 36 ? me.X + 12 : me.X - 12, me.Y, me.Z < 36 ? me.Z + 12 : me.Z - 12);
            });
            try
            {
                game.KeyUntil("Return", "the level to load", () => LoadScreen.Enabled);
                WaitForGame(1);
                Assert.Equal(2, Bot.Count);
                Assert.Equal(new[] { 0, 1, 2 }, Player.Instances.Where(p => p.NetPlayer.Enabled).Select(p => p.Index));
                Assert.InRange(NetGame.ComputeSecondsRemaining, 150, 180);
                game.Frames(60);
                // Everyone dropped from 30 above a column with ground and landed inside the rim.
                foreach (var p in Player.Instances.Where(p => p.NetPlayer.Enabled && !p.Movement.Dead))
                    Assert.InRange(p.Movement.StateSimulation.position.Y, 10, 32);
                Assert.False(Local.Movement.Dead);
                Assert.True(Local.Movement.Corners.Count(c => !c.NothingBelow) >= 2);
            }
            finally
            {
                GameSession.EachUpdate = null;
                Movement.BotEnabled = true;
                Movement.BotFireEnabled = true;
            }
            // The Tank technique drew a tank in its colour (shaded by the light) where it stands: the scene read back
            // around each tank's projected position until one shows (the rim or a hill may hide one from the camera).
            game.WaitFor("a tank drawn in its colour where it stands", () =>
            {
                int most = 0;
                game.OnGameThread(() =>
                {
                    var scene = (Microsoft.Xna.Framework.Graphics.RenderTarget2D)typeof(Draws).GetField("renderFirstPass", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                    var pixels = new Color[scene.Width * scene.Height];
                    scene.GetData(pixels);
                    foreach (var tank in Player.Instances.Where(q => q.NetPlayer.Enabled))
                    {
                        var at = Vector4.Transform(new Vector4(tank.Movement.StateDisplay.position + Vector3.Up, 1f), MaximinusGame.Instance.Camera.View * MaximinusGame.Instance.Camera.Proj);
                        int cx = (int)((at.X / at.W + 1) / 2 * scene.Width), cy = (int)((1 - at.Y / at.W) / 2 * scene.Height), n = 0;
                        Vector3 colour = Tank.Colors[tank.Index] * 255;
                        for (int y = Math.Max(cy - 60, 0); at.W > 0 && y < Math.Min(cy + 60, scene.Height); y++)
                            for (int x = Math.Max(cx - 60, 0); x < Math.Min(cx + 60, scene.Width); x++)
                            {
                                Vector3 c = pixels[y * scene.Width + x].ToVector3() * 255;
                                float light = Math.Max(c.X, Math.Max(c.Y, c.Z)) / Math.Max(colour.X, Math.Max(colour.Y, colour.Z));
                                if (light > 0.5f && light < 1.02f && Vector3.Distance(c, colour * light) < 3) n++;
                            }
                        most = Math.Max(most, n);
                    }
                });
                return most > 200;
            }, 20);

            // The clock runs out: GAME OVER with the score board; RESTART GAME reloads the level.
            game.OnGameThread(() => Updates.Time.ResetStartTime(178));
            game.WaitFor("GAME OVER", () => GameSession.MenuShown(MenusBlock.IDbotGameOver), 20);
            Assert.True(NetScores.Enabled);
            game.Frames(160);
            game.Choose("BUTTONbotGameOverRestart");
            game.WaitFor("the level reloaded", () => LoadScreen.Enabled, 10);
            WaitForGame(1);
            Assert.False(GUI.Menus.Enabled);
            Assert.InRange(NetGame.ComputeSecondsRemaining, 150, 180);

            game.OnGameThread(() => Updates.Time.ResetStartTime(179));
            game.WaitFor("GAME OVER", () => GameSession.MenuShown(MenusBlock.IDbotGameOver), 20);
            game.Frames(160);
            game.Choose("BUTTONbotGameOverMainMenu");
            game.WaitFor("the intro", () => Updates.IsIntro && !LevelData.Loading && LoadScreen.Finished, 120);
        }

        [Fact]
        public void FreeRoamLoadsTheChosenLevelAloneForAnHourWithoutScores()
        {
            game.ToMainMenu();
            game.Choose("BUTTONmainFreeRoam");
            game.WaitFor("CHOOSE LEVEL", () => GameSession.MenuShown(MenusBlock.IDchooseLevel), 10);
            game.Grid(() => ScreenChoice.ChooseLevel.Selection, 2);
            game.KeyUntil("Return", "the level to load", () => LoadScreen.Enabled);
            WaitForGame(2);
            Assert.True(NetGame.IsFreeRoam);
            Assert.Equal(new[] { 0 }, Player.Instances.Where(p => p.NetPlayer.Enabled).Select(p => p.Index));
            Assert.InRange(NetGame.ComputeSecondsRemaining, 3500, 3600);
            game.Hold("y", () =>
            {
                Assert.True(MaximinusGame.Input.isPressedV3(Microsoft.Xna.Framework.Input.Buttons.Y));
                Assert.False(NetScores.Enabled);
            });
        }

        [Fact]
        public void TheCannonBlowsAwayBlocksAndTheirChunkIsRebuilt()
        {
            StartFreeRoam(0);
            // On level 0's flat patch (ground 14 from x 40 to 48, z 37 to 42), facing -Z, the aim down meets the ground
            // within the 20 blocks counted. A spawn may land nose-up on a step: its lowered cannon then aims level, and
            // the shells fly past the counted blocks and out of the level through the hole that the first ones open in the rim.
            game.OnGameThread(() => FaceMinusZAt(Local, new Vector3(44, 25, 40)));
            game.SwitchTo(Gun.Type.Mortar);
            AimCannonDown();
            var before = Solids();
            var buffers = AllChunks().ToDictionary(c => c, c => c.VBIs);
            game.KeyUntil("e", "blocks removed", () => Solids().Count < before.Count - 50, 20);
            var removed = before.Except(Solids()).ToList();
            var chunk = LevelData.Current.Chunks[removed[0].X / 50, removed[0].Y / 50, removed[0].Z / 50];
            game.WaitFor("the chunk rebuilt", () => chunk.VBIs != buffers[chunk], 20);
        }

        [Fact]
        public void TheBuilderAddsBlocksWhereItAims()
        {
            StartFreeRoam(4);
            // In the level's middle, facing -Z over flat ground, the aim down meets the ground in front. With the heading
            // of a random spawn, a tank that lands tilted on a step may lower its cannon's end into the ground, and next to the rim
            // the aim may point into the rim's wall; either way the builder finds no free cell to fill.
            game.OnGameThread(() => FaceMinusZAt(Local, new Vector3(36, 25, 36)));
            game.SwitchTo(Gun.Type.Builder);
            AimCannonDown();
            int before = Solids().Count;
            game.KeyUntil("e", "blocks added", () => Solids().Count > before, 20);
        }

        [Fact]
        public void MachineGunHitsTakeFiveAndTheKillRanksTheShooterFirstAndTheVictimLastOnTheScoreBoard()
        {
            Player bot = Player.Instances[1], other = Player.Instances[2];
            try
            {
                // The bots neither fire (from the start: no other death counts) nor drive. Disabled bots no longer write
                // their stick: theirs and their speed are zeroed so that they stand still, the other bot in the far corner.
                game.OnGameThread(() => { Movement.BotEnabled = false; Movement.BotFireEnabled = false; });
                // Tanks that drop close together push each other apart in mid-air, hard enough to throw one out of the level
                // (a death that is no kill), and a tank that lands on the rim's edge tips over, its gun into the rim: on the
                // first update of the drop the three are moved apart, the local tank to the level's middle.
                game.ToMainMenu();
                DropOver(0, (Local, new Vector3(36, 0, 36)), (bot, new Vector3(52, 0, 52)), (other, new Vector3(20, 0, 20)));
                StartTraining(0, 2);
                game.OnGameThread(() =>
                {
                    Vector3 me = Local.Movement.StateSimulation.position;
                    other.Movement.StateSimulation.position = new Vector3(me.X < 36 ? 60 : 12, 25, me.Z < 36 ? 60 : 12);
                    foreach (Player p in new[] { bot, other })
                    {
                        p.Movement.inputMove = Vector2.Zero;
                        p.Movement.StateSimulation.velocity = Vector3.Zero;
                    }
                });
                game.SwitchTo(Gun.Type.MG);
                game.Frames(20);
                Assert.Equal(5, Gun.MGdamage.Value);
                var drops = new List<int>();
                int health = bot.Movement.Health;
                bool firing = false;
                byte? killer = null;
                // Once rounds leave the gun, the bot is held still 12 ahead of the cannon's exit on the gun's line until it dies.
                GameSession.EachUpdate = () =>
                {
                    if (bot.Movement.Health < health) drops.Add(health - bot.Movement.Health);
                    health = bot.Movement.Health;
                    firing |= Local.gun.LocalMGshotsMostRecentFirst[0] != null;
                    if (bot.Movement.Dead)
                        killer = killer ?? bot.Movement.DeathKillerLocalIndex;
                    else if (firing)
                    {
                        HoldStill(bot, Local.Movement.StateSimulation.ComputeCannonExitPosForFiring
                            + Local.Movement.StateSimulation.orientationGuns.Forward * 12);
                    }
                };
                game.KeyUntil("e", "the bot killed", () => killer != null, 30);
                game.OnGameThread(() => GameSession.EachUpdate = null);
                Assert.Equal((byte?)Local.Index, killer);
                Assert.NotEmpty(drops);
                Assert.All(drops, d => Assert.Equal(0, d % Gun.MGdamage.Value));
                Assert.Equal(1, Local.NetPlayer.Kills);
                Assert.Equal(1, bot.NetPlayer.Deaths);
                // Y shows the board once its labels are drawn; the board lists the players as their scores rank them.
                var sorted = (List<int>)typeof(NetScores).GetField("SortedIndexes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                int[] order = null;
                game.OnGameThread(() => sorted.Clear()); // what an earlier board left
                game.KeyUntil("y", "the score board", () =>
                {
                    game.OnGameThread(() => order = NetScores.Enabled ? sorted.ToArray() : null);
                    return order?.Length > 0;
                });
                Assert.Equal(new[] { 0, 2, 1 }, order);
            }
            finally
            {
                GameSession.EachUpdate = null;
                Movement.BotEnabled = true;
                Movement.BotFireEnabled = true;
            }
        }

        [Fact]
        public void ScoresRankMoreKillsFirstThenFewerDeaths()
        {
            var a = new NetPlayer(0) { Kills = 3, Deaths = 9 };
            var b = new NetPlayer(1) { Kills = 2, Deaths = 0 };
            var c = new NetPlayer(2) { Kills = 2, Deaths = 1 };
            Assert.True(a.HasBetterScoreThan(b));
            Assert.False(b.HasBetterScoreThan(a));
            Assert.True(b.HasBetterScoreThan(c));
            Assert.False(c.HasBetterScoreThan(b));
        }

        [Fact]
        public void FallingBelowTheLevelKillsAndARespawnsOnlyAfterFiveSeconds()
        {
            StartFreeRoam(0);
            int deaths = Local.NetPlayer.Deaths;
            game.OnGameThread(() => Local.Movement.StateSimulation.position = new Vector3(-20, 5, -20));
            game.WaitFor("death by falling", () => Local.Movement.Dead, 20);
            game.Frames(5);
            Assert.Equal(deaths + 1, Local.NetPlayer.Deaths);
            Assert.Null(Local.Movement.DeathKillerLocalIndex);
            game.Press("Return");
            Assert.True(Local.Movement.Dead);
            Assert.True(Local.Movement.DeadButNotLongEnoughToRespawn);
            game.WaitFor("5 s dead", () => Local.Movement.DeadLongEnoughToRespawn, 20);
            game.KeyUntil("Return", "the respawn", () => !Local.Movement.Dead);
            game.Frames(90);
            var pos = Local.Movement.StateSimulation.position;
            Assert.InRange(pos.X, 10, 62);
            Assert.InRange(pos.Z, 10, 62);
            Assert.InRange(pos.Y, 10, 32);
        }

        [Fact]
        public void DrivingFullSpeedForFourSecondsStopsAtTheLevelsRimInsteadOfFallingOff()
        {
            StartFreeRoam(2);
            Vector3 start = Local.Movement.StateSimulation.position;
            game.Press("w", 240);
            game.Frames(30);
            Assert.False(Local.Movement.Dead);
            Assert.True(Vector2.Distance(new Vector2(start.X, start.Z), new Vector2(Local.Movement.StateSimulation.position.X, Local.Movement.StateSimulation.position.Z)) > 5, "the tank did not move");
            Assert.InRange(Local.Movement.StateSimulation.position.Y, 10, 32);
        }

        [Fact]
        public void ABotTargetsTheNearestEnemyAndFiresItsCannonAtItsTarget()
        {
            Player bot = Player.Instances[1], other = Player.Instances[2];
            Vector3 myPlace = new Vector3(15, 25, 15), botPlace = new Vector3(50, 25, 45), otherPlace = new Vector3(50, 25, 30);
            // Bot 1 stands near bot 2 and far from the player. In the FREE FOR ALL mode (an earlier game may have
            // chosen SUPER HARDCORE) its search picks the nearest; its gun is the cannon (an earlier game may have left the MG).
            // The bots hold their fire until then: a cannon hit kills, and a dead bot is no target. They drop over those
            // places: tanks that drop close together push each other apart in mid-air, hard enough to throw one out of the level.
            var target = typeof(Bot).GetField("target", BindingFlags.NonPublic | BindingFlags.Instance);
            var gun = typeof(Bot).GetField("gun", BindingFlags.NonPublic | BindingFlags.Instance);
            object chosen = null;
            game.OnGameThread(() => Movement.BotFireEnabled = false);
            try
            {
                game.ToMainMenu();
                DropOver(0, (Local, myPlace), (bot, botPlace), (other, otherPlace));
                StartTraining(0, 2);
                game.OnGameThread(() =>
                {
                    Bot.SuperHardcorePlayerVersusBots = false;
                    gun.SetValue(bot.Bot, Gun.Type.Mortar);
                    gun.SetValue(other.Bot, Gun.Type.Builder);
                    Local.Movement.StateSimulation.position = myPlace;
                    FaceMinusZAt(bot, botPlace);
                    other.Movement.StateSimulation.position = otherPlace;
                    typeof(Bot).GetMethod("FindClosestTarget", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(bot.Bot, null);
                    chosen = target.GetValue(bot.Bot);
                });
            }
            finally
            {
                GameSession.EachUpdate = null;
                Movement.BotFireEnabled = true;
            }
            Assert.Same(other, chosen);

            // Turning its turret and cannon on its own, the bot fires its cannon along its gun at its target.
            Player aimedAt = null;
            Vector3 from = Vector3.Zero, forward = Vector3.Zero, at = Vector3.Zero;
            bool wasFiring = true;
            try
            {
                GameSession.EachUpdate = () =>
                {
                    // Bot 2 stays where it was put and holds its fire (its gun is the builder): two bots that drive ram each
                    // other (through the rim too), and a cannon hit kills. Bot 1, put facing bot 2, stays too; bot 2 stays its
                    // target, and its gun stays the cannon. A bot's cannon fires when its look input is under 0.5, and a target straight
                    // behind a level gun gives that too: a driving bot's circling can sweep its target there, and so can the random
                    // target that a bot moving under 20 blocks in 60 frames takes. A bot also swaps its gun for the MG at random.
                    HoldStill(other, otherPlace);
                    HoldStill(bot, botPlace);
                    target.SetValue(bot.Bot, other);
                    gun.SetValue(bot.Bot, Gun.Type.Mortar);
                    if (aimedAt == null && bot.gun.HasBeenFiringCannon && !wasFiring)
                    {
                        aimedAt = (Player)target.GetValue(bot.Bot);
                        from = bot.Movement.CannonExitPos;
                        forward = bot.Movement.StateSimulation.orientationGuns.Forward;
                        at = aimedAt.Movement.StateSimulation.position;
                    }
                    wasFiring = bot.gun.HasBeenFiringCannon;
                };
                game.WaitFor("bot 1 firing its cannon", () => aimedAt != null, 60);
            }
            finally { GameSession.EachUpdate = null; }
            Assert.NotSame(bot, aimedAt);
            Vector2 aim = Vector2.Normalize(new Vector2(forward.X, forward.Z)), toTarget = new Vector2(at.X - from.X, at.Z - from.Z);
            float along = Vector2.Dot(aim, toTarget), aside = Math.Abs(aim.X * toTarget.Y - aim.Y * toTarget.X);
            Assert.True(along > 0 && aside < 20, "the shot passes " + aside + " beside the target, " + along + " ahead");
        }

        [Fact]
        public void StartPausesWithResumeControlsMainMenuAndRestartAndBackAsksToQuit()
        {
            StartFreeRoam(1);
            game.KeyUntil("Escape", "PAUSED", () => GameSession.MenuShown(MenusBlock.IDpause));
            game.Choose("BUTTONpauseControls");
            game.WaitFor("CONTROLS", () => GameSession.MenuShown(MenusBlock.IDcontrols), 10);
            game.KeyUntil("Return", "back to PAUSED", () => GameSession.MenuShown(MenusBlock.IDpause));
            game.Choose("BUTTONpauseResume");
            game.WaitFor("the game", () => !GUI.Menus.Enabled, 10);

            game.KeyUntil("Tab", "QUIT TO MAIN MENU ?", () => GameSession.MenuShown(MenusBlock.IDconfirmQuitToMainMenu));
            game.KeyUntil("BackSpace", "the game again", () => !GUI.Menus.Enabled);

            game.KeyUntil("Escape", "PAUSED", () => GameSession.MenuShown(MenusBlock.IDpause));
            game.Choose("BUTTONpauseHostRestartGame");
            game.WaitFor("the level reloaded", () => LoadScreen.Enabled, 10);
            WaitForGame(1);

            game.KeyUntil("Escape", "PAUSED", () => GameSession.MenuShown(MenusBlock.IDpause));
            game.Choose("BUTTONpauseMainMenu");
            game.WaitFor("QUIT TO MAIN MENU ?", () => GameSession.MenuShown(MenusBlock.IDconfirmQuitToMainMenu), 10);
            game.Choose("BUTTONconfirmQuitToMainMenu");
            game.WaitFor("the intro", () => Updates.IsIntro && !LevelData.Loading && LoadScreen.Finished, 120);
        }

        [Fact]
        public void TheDebugMenuOpensFromPauseOnlyForTheDeveloper()
        {
            StartFreeRoam(0);
            try
            {
                game.OnGameThread(() => Local.IsDeveloper = true);
                game.KeyUntil("Escape", "PAUSED", () => GameSession.MenuShown(MenusBlock.IDpause));
                game.Choose("BUTTONpauseDebug");
                game.WaitFor("DEBUG", () => GameSession.MenuShown(MenusBlock.IDdebug), 10);
                game.KeyUntil("BackSpace", "back to PAUSED", () => GameSession.MenuShown(MenusBlock.IDpause));
                game.OnGameThread(() => Local.IsDeveloper = false);
                game.Frames(5);
                Assert.False(Menu(MenusBlock.IDpause).buttons.Single(b => b != null && b.ID == GameSession.Button("BUTTONpauseDebug")).Selectable);
            }
            finally { Local.IsDeveloper = false; }
        }

        [Fact]
        public void MainMenuControlsCreditsAndQuitAsksFirst()
        {
            game.ToMainMenu();
            foreach (var (button, id) in new[] { ("BUTTONmainControls", MenusBlock.IDcontrols), ("BUTTONmainCredits", MenusBlock.IDcredits) })
            {
                game.Choose(button);
                game.WaitFor(button, () => GameSession.MenuShown(id), 10);
                game.KeyUntil("Return", "the main menu", () => GameSession.MenuShown(MenusBlock.IDmain));
            }
            game.Choose("BUTTONmainQuit");
            game.WaitFor("REALLY QUIT ?", () => GameSession.MenuShown(MenusBlock.IDconfirmQuit), 10);
            game.KeyUntil("BackSpace", "the main menu", () => GameSession.MenuShown(MenusBlock.IDmain));
            Assert.False(Updates.DeferredExit);
        }

        // ---- helpers ----

        /// <summary>Runs move once, on the first update of the level's drop (before it, the local tank stands at the intro's place, above 60).</summary>
        static void OnFirstUpdateOfTheDrop(int level, Action move)
        {
            GameSession.EachUpdate = () =>
            {
                if (Updates.IsIntro || Updates.CurrentLevelIndex != level || Local.Movement.StateSimulation.position.Y > 60) return;
                move();
                GameSession.EachUpdate = null;
            };
        }

        /// <summary>On the first update of the level's drop, moves each tank over its place's column (its X and Z), its speed zeroed.</summary>
        static void DropOver(int level, params (Player tank, Vector3 place)[] columns)
        {
            OnFirstUpdateOfTheDrop(level, () =>
            {
                foreach (var (tank, place) in columns)
                {
                    tank.Movement.StateSimulation.position = new Vector3(place.X, tank.Movement.StateSimulation.position.Y, place.Z);
                    tank.Movement.StateSimulation.velocity = Vector3.Zero;
                }
            });
        }

        /// <summary>Keeps a tank at a place for this update: its speed and its corners' fall speed zeroed.</summary>
        static void HoldStill(Player tank, Vector3 place)
        {
            tank.Movement.StateSimulation.position = place;
            tank.Movement.StateSimulation.velocity = Vector3.Zero;
            foreach (Movement.Corner corner in tank.Movement.Corners) corner.Reset();
        }

        /// <summary>Puts a tank over a place, its hull and turret facing -Z.</summary>
        static void FaceMinusZAt(Player tank, Vector3 place)
        {
            tank.Movement.StateSimulation.position = place;
            tank.Movement.StateSimulation.orientationBase = Matrix.Identity;
            tank.Movement.StateSimulation.rotationTurret = 0;
        }

        void StartFreeRoam(int level)
        {
            game.ToMainMenu();
            game.OnGameThread(() => { NetGame.IsFreeRoam = true; LoadScreen.InitiateLoad(level); });
            WaitForGame(level);
        }

        void StartTraining(int level, int bots)
        {
            game.ToMainMenu();
            game.OnGameThread(() => { NetGame.IsFreeRoam = false; Bot.Count = bots; LoadScreen.InitiateLoad(level); });
            WaitForGame(level);
        }

        void WaitForGame(int level)
        {
            game.WaitFor("level " + level, () => !Updates.IsIntro && Updates.CurrentLevelIndex == level && !LevelData.Loading
                && LevelData.ReadyForDisplay && !LoadScreen.Enabled && LoadScreen.Finished, 120);
            game.Frames(30);
        }

        void AimCannonDown()
        {
            game.Press("Down", 60);
            Assert.True(Local.Movement.StateSimulation.rotationCannon < -0.4f);
        }

        /// <summary>The solid cells within 20 blocks of the local tank.</summary>
        static HashSet<Point3D> Solids()
        {
            var set = new HashSet<Point3D>();
            var p = Point3D.ConvertFromFloat(Local.Movement.StateSimulation.position);
            for (int x = p.X - 20; x <= p.X + 20; x++)
                for (int z = p.Z - 20; z <= p.Z + 20; z++)
                    for (int y = 0; y < LevelData.Current.Size.Y; y++)
                        if (LevelData.Current.IsSolid(new Point3D(x, y, z))) set.Add(new Point3D(x, y, z));
            return set;
        }

        static IEnumerable<Chunk> AllChunks() { return LevelData.Current.Chunks.Cast<Chunk>(); }

        static MenusBlock.Menu Menu(int id)
        {
            return ((List<MenusBlock.Menu>)typeof(MenusBlock).GetField("MenuInstances", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))[id];
        }

    }
}
