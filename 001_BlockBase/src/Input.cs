/*
 * Handles gamepad input on top of InputV3. The base class receives two callbacks: EndFindPad,
 * which loads signed-in gamer settings and opens the main menu, and buttonActionCB, which handles
 * button presses and releases. Each Update fires the local player's gun from the trigger, but only
 * when no menu is open, gameplay input is allowed and the free camera is off. Buttons go to the
 * current menu first; otherwise they pause, quit, switch guns or respawn.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Maximinus;
using BlockData;

namespace BlockBase
{
    public class Input : InputV3
    {

        public Input() : base(EndFindPad, buttonActionCB)
        {
        }

        static void EndFindPad(GameTime gameTime)
        {
            Player.LoadSignedInGamerSettings();
            MenusBlock.ChangeMenu(MenusBlock.IDmain);
        }

        //DELIBERATELY NOT PUBLIC. Don't want to make this something that can be
        //abused from elsewhere
        Vector2 triggersPrevious = Vector2.Zero;

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            // Until a pad is found, nothing below runs, so triggersPrevious is not updated either.
            if (!PadIndexFound)
                return;
            
            if (!GUI.Menus.Enabled && !GameplayInputDisabled && !QuakeCam.Enabled)
            {
                // This fires on every update while Triggers.Y stays above 0.3, not only at the
                // moment it crosses that value.
                if (Triggers.Y > 0.3f)
                {
                    Player.LocalPlayer.gun.Shoot_Serial();
                }
            }

            triggersPrevious = Triggers;
        }

        public static bool GameplayInputDisabled
        {
            get
            {
                // Gameplay input is blocked during the intro, while a load-screen transition is
                // above zero, and while a network game is loading.
                if (Updates.IsIntro || LoadScreen.Transition > 0)
                    return true;

                return NetGame.IsNetworkGame && NetGame.State == NetGame.StateT.Loading;
            }
        }

        public static void buttonActionCB(GameTime gameTime, Buttons b, Maximinus.Utils.Input.PressOrRelease pressOrRelease)
        {
            if (GUI.Menus.Enabled)
            {
                MenusBlock.CurrentMenu.HandleInput(b, pressOrRelease);
                return;
            }

            //manage pausing
            if (GameplayInputDisabled)
            {
                //PadIndex gets set after finding the pad, so allow starting a network game at this point
                if (NetGame.IsNetworkGame && NetGame.State == NetGame.StateT.Loading && pressOrRelease == Maximinus.Utils.Input.PressOrRelease.Pressed && b == Buttons.Start)
                {
                    MenusBlock.ChangeMenu(MenusBlock.IDpause);
                }
                return;
            }

            // Releases are ignored here; only presses reach the switch.
            if (pressOrRelease == Maximinus.Utils.Input.PressOrRelease.Pressed)
            {
                switch (b)
                {
                    case Buttons.Start:
                        MenusBlock.ChangeMenu(MenusBlock.IDpause);
                        break;
                    case Buttons.Back:
                        // The flag is set before the confirm menu opens.
                        MenusBlock.QuitWasCalledFromGameplay = true;
                        MenusBlock.ChangeMenu(MenusBlock.IDconfirmQuitToMainMenu);
                        break;
                    case Buttons.LeftShoulder:
                        // The left shoulder passes false and the right passes true to Switch.
                        Player.LocalPlayer.gun.Switch(false);
                        break;
                    case Buttons.RightShoulder:
                        Player.LocalPlayer.gun.Switch(true);
                        break;
                    case Buttons.A:
                        // Pressing A does nothing while a level is loading; otherwise it resets
                        // the player only once they have been dead long enough.
                        if (BlockData.LevelData.Loading)
                            break;

                        if (Player.LocalPlayer.Movement.DeadLongEnoughToRespawn)
                            Player.LocalPlayer.Movement.Reset_Serial();
                        break;
                }
            }
        }
    }
}
