// Stand-in for the engine's pad input (Maximinus.Utils.Input and Maximinus.InputV3): claims the
// pad on which A is pressed, reports button edges to the game, and exposes sticks and triggers.
//
// The keyboard also acts as the pad (it feeds the claimed pad, or pad One before a claim):
//   Left stick     W A S D              Right stick    arrow keys
//   Left trigger   Q                    Right trigger  E or Space
//   A              Enter                B              Backspace
//   X              X                    Y              Y
//   Left shoulder  Z or 1               Right shoulder C or 3
//   Start          Escape               Back           Tab
// The menus read the D-pad only through DirectionAllSticksCombined, which the arrow keys and
// W A S D already feed, so the D-pad has no keys of its own.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Maximinus
{
    public static partial class Utils
    {
        public class Input
        {
            public enum PressOrRelease { Pressed, Released }

            protected struct PadState
            {
                public Buttons Buttons;
                public Vector2 Left, Right, Triggers;
                public bool Connected;
                public bool Down(Buttons b) { return (Buttons & b) != 0; }
            }

            protected readonly PadState[] current = new PadState[4];
            protected readonly PadState[] previous = new PadState[4];

            public PlayerIndex PlayerIndex { get; protected set; }

            /// <summary>Forgets the edges seen so far, so they are not reported again.</summary>
            public void UpdatePreviousStates()
            {
                Array.Copy(current, previous, current.Length);
            }
        }
    }

    public class InputV3 : Utils.Input
    {
        private static readonly Buttons[] edgeButtons =
        {
            Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.Back, Buttons.Start,
            Buttons.LeftShoulder, Buttons.RightShoulder, Buttons.LeftStick, Buttons.RightStick,
            Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight,
        };

        private static readonly (Keys key, Buttons button)[] keyButtons =
        {
            (Keys.Enter, Buttons.A), (Keys.Back, Buttons.B), (Keys.X, Buttons.X), (Keys.Y, Buttons.Y),
            (Keys.Z, Buttons.LeftShoulder), (Keys.D1, Buttons.LeftShoulder),
            (Keys.C, Buttons.RightShoulder), (Keys.D3, Buttons.RightShoulder),
            (Keys.Escape, Buttons.Start), (Keys.Tab, Buttons.Back),
        };

        private readonly Action<GameTime> onPadFound;
        private readonly Action<GameTime, Buttons, PressOrRelease> onButton;

        public static Vector2 StickLeft { get; private set; }
        public static Vector2 StickRight { get; private set; }
        /// <summary>X = left trigger, Y = right trigger, 0..1.</summary>
        public static Vector2 Triggers { get; private set; }
        /// <summary>Both sticks and the D-pad summed, each axis clamped to [-1, 1], +Y up.</summary>
        public static Vector2 DirectionAllSticksCombined { get; private set; }

        public bool PadIndexFound { get; private set; }
        public bool SinglePadDisconnected { get { return PadIndexFound && !current[(int)PlayerIndex].Connected; } }

        public InputV3(Action<GameTime> onPadFound, Action<GameTime, Buttons, PressOrRelease> onButton)
        {
            this.onPadFound = onPadFound;
            this.onButton = onButton;
            MaximinusGame.Input = this;
        }

        public bool isPressedV3(Buttons b)
        {
            return PadIndexFound && current[(int)PlayerIndex].Down(b);
        }

        /// <summary>Searches for a pad again; the next claim calls the pad-found callback again.</summary>
        public void ForgetPlayerIndex()
        {
            PadIndexFound = false;
        }

        /// <summary>Radial dead zone, the rest rescaled to the unit disc.</summary>
        public static void DeadZoneRemoval(ref Vector2 stick)
        {
            const float deadZone = 0.25f;
            float length = stick.Length();
            if (length < deadZone) { stick = Vector2.Zero; return; }
            stick *= Math.Min(1f, (length - deadZone) / (1f - deadZone)) / length;
        }

        public virtual void Update(GameTime gameTime)
        {
            int keyboardPad = PadIndexFound ? (int)PlayerIndex : 0;
            for (int i = 0; i < 4; i++) current[i] = ReadPad(i, i == keyboardPad);

            PadState pad = PadIndexFound ? current[(int)PlayerIndex] : new PadState();
            StickLeft = pad.Left;
            StickRight = pad.Right;
            Triggers = pad.Triggers;
            Vector2 dpad = new Vector2((pad.Down(Buttons.DPadRight) ? 1 : 0) - (pad.Down(Buttons.DPadLeft) ? 1 : 0),
                                       (pad.Down(Buttons.DPadUp) ? 1 : 0) - (pad.Down(Buttons.DPadDown) ? 1 : 0));
            Vector2 left = pad.Left, right = pad.Right;
            DeadZoneRemoval(ref left);
            DeadZoneRemoval(ref right);
            DirectionAllSticksCombined = Vector2.Clamp(left + right + dpad, -Vector2.One, Vector2.One);

            if (!PadIndexFound)
            {
                // The menus take input only once the splash is nearly gone, so claim from then on.
                for (int i = 0; i < 4 && MaximinusGame.SplashAlmostFinished; i++)
                {
                    if (current[i].Down(Buttons.A) && !previous[i].Down(Buttons.A))
                    {
                        PlayerIndex = (PlayerIndex)i;
                        PadIndexFound = true;
                        // The claiming press is used up here: it must not reach the menu that
                        // the callback opens.
                        UpdatePreviousStates();
                        onPadFound(gameTime);
                        return;
                    }
                }
            }
            else
            {
                int p = (int)PlayerIndex;
                foreach (Buttons b in edgeButtons)
                {
                    bool down = current[p].Down(b);
                    if (down != previous[p].Down(b))
                    {
                        onButton(gameTime, b, down ? PressOrRelease.Pressed : PressOrRelease.Released);
                        if (!PadIndexFound) break;
                    }
                }
            }
            UpdatePreviousStates();
        }

        private static PadState ReadPad(int index, bool withKeyboard)
        {
            var s = new PadState();
            GamePadState g = GamePad.GetState((PlayerIndex)index, GamePadDeadZone.None);
            if (g.IsConnected)
            {
                s.Connected = true;
                foreach (Buttons b in edgeButtons)
                    if (g.IsButtonDown(b)) s.Buttons |= b;
                s.Left = g.ThumbSticks.Left;
                s.Right = g.ThumbSticks.Right;
                s.Triggers = new Vector2(g.Triggers.Left, g.Triggers.Right);
            }
            if (withKeyboard)
            {
                KeyboardState k = Keyboard.GetState();
                s.Connected = true;
                foreach (var kb in keyButtons)
                    if (k.IsKeyDown(kb.key)) s.Buttons |= kb.button;
                s.Left = Combine(s.Left, Axis(k, Keys.D, Keys.A), Axis(k, Keys.W, Keys.S));
                s.Right = Combine(s.Right, Axis(k, Keys.Right, Keys.Left), Axis(k, Keys.Up, Keys.Down));
                s.Triggers = Vector2.Max(s.Triggers, new Vector2(k.IsKeyDown(Keys.Q) ? 1 : 0,
                                                                 k.IsKeyDown(Keys.E) || k.IsKeyDown(Keys.Space) ? 1 : 0));
            }
            return s;
        }

        private static float Axis(KeyboardState k, Keys plus, Keys minus)
        {
            return (k.IsKeyDown(plus) ? 1 : 0) - (k.IsKeyDown(minus) ? 1 : 0);
        }

        private static Vector2 Combine(Vector2 stick, float x, float y)
        {
            Vector2 v = stick + new Vector2(x, y);
            return v.LengthSquared() > 1 ? Vector2.Normalize(v) : v;
        }
    }
}
