/*
 * Builds the game's grid-style menu choices (level, network session, debug options and bot count),
 * each as a panel whose content a Render callback draws and whose highlighted item a GUI cursor
 * marks. Each subclass instance adds itself to a shared static list in its constructor, and the
 * static methods walk that list. BuildVertices adds each cursor's GUI geometry, Update copies the
 * cursor animation into the shared Transitions array, OnEnabled points the shader at the active
 * cursor, and HandleInputAllInstances routes stick input to the instance owning the current menu.
 * LoadContent must run first to create the four instances. PreLoad must then run on each instance
 * to create its panel and cursor before the vertex, update and enable steps read their IDs.
 */
using Maximinus;
using Maximinus.Networking;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BlockBase
{
    /// <summary>
    /// Base for one menu whose items sit on a LayoutX by LayoutY grid in row-major order, so row =
    /// Selection / LayoutX and column = Selection % LayoutX. Subclasses fill ItemPositionAsRatio,
    /// decide which items can be chosen and draw the panel content in Render.
    /// </summary>
    public abstract class ScreenChoice
    {
        /// <summary>
        /// Minimum stick deflection on either axis before a move is considered.
        /// </summary>
        private const float thresholdStick = 0.3f;
        /// <summary>
        /// Seconds that must pass after an accepted move before the next one, and also the length
        /// of the cursor's glide between items.
        /// </summary>
        private const float thresholdTime = 0.14f;

        /// <summary>
        /// Shared instances created by LoadContent; ChooseSessionT reads ChooseLevel's thumbnail
        /// rectangles.
        /// </summary>
        public static ChooseLevelT ChooseLevel;
        public static ChooseSessionT ChooseSession;
        public static ChooseDebugT ChooseDebug;
        public static ChooseBotsT ChooseBots;

        /// <summary>
        /// Number of items; also the length of ItemPositionAsRatio.
        /// </summary>
        private readonly int MaxItems;
        /// <summary>
        /// Columns and rows of the selection grid; HandleInput uses them to stop moves at the grid
        /// edges.
        /// </summary>
        private readonly int LayoutX;
        private readonly int LayoutY;

        /// <summary>
        /// Panel texture size passed to MenusBlock.PanelCustom, and button size in pixels used to
        /// size the cursor.
        /// </summary>
        private readonly int TexWidth, TexHeight;
        private readonly float PanelRatioX;
        public readonly int ButtonWidth, ButtonHeight;

        /// <summary>
        /// Centre of each item as a fraction of the screen; the cursor glides between these points.
        /// </summary>
        private readonly Vector2 [] ItemPositionAsRatio;

        /// <summary>
        /// Selection is the current item index; PreviousSelection is the item the cursor glides
        /// from.
        /// </summary>
        public int Selection;
        public int PreviousSelection;

        /// <summary>
        /// Total game seconds at the last accepted move; starts at 0 so the first input is not held
        /// back once 0.14 s of game time have passed.
        /// </summary>
        private double ChangeTime = 0;

        public MenusBlock.Cursor Cursor;
        public Vector2 CursorTransition;

        public Vector3 PanelStart;
        public Vector3 PanelEnd;

        /// <summary>
        /// Cursor ID from PreLoad, used as the index into the Transitions array and as the shader's
        /// IndexCursorGUI value.
        /// </summary>
        private int BUTTONcursorID;

        /// <summary>
        /// Menu index given to PreLoad; the static dispatch methods match instances on it.
        /// </summary>
        private int menuID;

        /// <summary>
        /// Stores layout and size values and registers the instance in Instances before the
        /// subclass constructor body runs, so the subclass must fill ItemPositionAsRatio itself.
        /// </summary>
        protected ScreenChoice(int maxItems, int layoutX, int layoutY, int texWidth, int texHeight, int buttonWidth, int buttonHeight, float panelRatioX)
        {
            MaxItems = maxItems;
            LayoutX = layoutX;
            LayoutY = layoutY;
            TexWidth = texWidth;
            TexHeight = texHeight;
            ButtonWidth = buttonWidth;
            ButtonHeight = buttonHeight;
            PanelRatioX = panelRatioX;

            ItemPositionAsRatio = new Vector2[MaxItems];

            Instances.Add(this);
        }

        /// <summary>
        /// True when the given item cannot be chosen; HandleInput undoes any move onto such an
        /// item, and Update checks item 0 to zero the cursor's Y transition.
        /// </summary>
        public abstract bool NotSelectable(int selectionParameter);

        /// <summary>
        /// Every constructed instance, in creation order; all static methods iterate it.
        /// </summary>
        public static List<ScreenChoice> Instances = new List<ScreenChoice>();

        /// <summary>
        /// Creates the four menus, each of which registers itself in Instances through the base
        /// constructor.
        /// </summary>
        public static void LoadContent()
        {
            ChooseLevel = new ChooseLevelT();
            ChooseSession = new ChooseSessionT();
            ChooseDebug = new ChooseDebugT();
            ChooseBots = new ChooseBotsT();
        }

        /// <summary>
        /// Moves the selection by at most one step per call, with horizontal moves taking priority
        /// over vertical ones, and then recomputes the cursor glide. In a 3x3 grid at item 4,
        /// pushing right gives 5 (4 % 3 = 1, not the last column); pushing right again at 5 is
        /// refused because 5 % 3 = 2. Pushing up from 4 gives 1. A positive dir.Y counts as up.
        /// </summary>
        public void HandleInput(Vector2 dir)
        {
            bool changed = true;
            int SelectionOld;
            SelectionOld = Selection;
            // Debounce: no move is taken until thresholdTime has passed since the last accepted
            // move.
            if (MaximinusGame.gameTime.TotalGameTime.TotalSeconds - this.ChangeTime < thresholdTime)
            {
                changed = false;
            }
            else if (dir.X > thresholdStick && Selection%LayoutX != LayoutX-1)
            {
                // The Min keeps the index inside the item count when the last row is only partly
                // filled. In a one-column list, 0 % 1 equals LayoutX-1, so horizontal moves are
                // always refused.
                Selection = Math.Min(MaxItems - 1, Selection + 1);
            }
            else if (dir.X < -thresholdStick && Selection%LayoutX != 0)
            {
                Selection = Math.Max(0, Selection - 1);
            }
            else if (dir.Y > thresholdStick && Selection > LayoutX-1)
            {
                Selection -= LayoutX;
            }
            else if (dir.Y < -thresholdStick && Selection/LayoutX < LayoutY-1)
            {
                Selection += LayoutX;
            }
            else
            {
                changed = false;
            }

            if (changed)
            {
                // A move onto a blocked item is undone without updating ChangeTime, so the next
                // frame can try again at once.
                if (this.NotSelectable(Selection))
                {
                    Selection = SelectionOld;
                }
                else
                {
                    ChangeTime = MaximinusGame.gameTime.TotalGameTime.TotalSeconds;
                    PreviousSelection = SelectionOld;
                }
            }

            // Blends from the previous item's centre to the current one over thresholdTime.
            // Halfway through, at 0.07 s, the ratio passed to SmoothStep is 0.5; after 0.14 s it
            // is clamped to 1. The stored value is one minus that point.
            CursorTransition = Vector2.One - Vector2.Lerp(ItemPositionAsRatio[PreviousSelection], ItemPositionAsRatio[Selection],
                Maximinus.Utils.SmoothStep(Maximinus.Utils.clampRatio((float)(MaximinusGame.gameTime.TotalGameTime.TotalSeconds - ChangeTime) / thresholdTime)));
        }

        /// <summary>
        /// Must run once per menu before BuildVertices, Update or OnEnabled, because it sets
        /// menuID, the panel bounds and the cursor ID they use.
        /// </summary>
        public void PreLoad(int menuID, Vector2 cursorScale)
        {
            this.menuID = menuID;
            // Panel.RatioX/RatioY are static settings, so they are set just before the panel that
            // reads them is created.
            MenusBlock.Panel.RatioY = 0.5f;
            MenusBlock.Panel.RatioX = PanelRatioX;
            MenusBlock.PanelCustom panel = new MenusBlock.PanelCustom(menuID, TexWidth, TexHeight, Render);
            // Reads the bounds of the item just created, which only hold the new panel's bounds if
            // nothing else is created in between.
            this.PanelStart = GUI.Item.LastCreatedItemStart;
            this.PanelEnd = GUI.Item.LastCreatedItemEnd;
            int id;
            // Cursor size is the button size scaled by the GUI default item size over the
            // background size, times cursorScale.
            Cursor = new MenusBlock.Cursor(out id, (GUI.Item.widthDefault*this.ButtonWidth)/MenusBlock.Background.Width*cursorScale.X, (GUI.Item.heightDefault*this.ButtonHeight) / MenusBlock.Background.Height * cursorScale.Y, true);
            BUTTONcursorID=id;
        }

        /// <summary>
        /// Adds one GUI item per menu for its cursor, spanning the stored panel bounds with the
        /// cursor's UV range and world size.
        /// </summary>
        public static void BuildVertices(List<GUI.Vertex> vertices)
        {
            foreach (var instance in Instances)
            {
                new GUI.Item(vertices, instance.BUTTONcursorID, instance.Cursor.uvStart, instance.Cursor.uvEnd, 
                    instance.PanelEnd, instance.PanelStart, instance.Cursor.WidthWorldSpace,
                    instance.Cursor.HeightWorldSpace, instance.PanelEnd.X);
            }
        }

        /// <summary>
        /// Per frame, writes each cursor's glide into its Transitions slot. X and Z take the
        /// CursorTransition components, and Y follows the owning panel's Y transition but becomes 0
        /// when item 0 cannot be chosen, for example when the session list is empty.
        /// </summary>
        public static void Update(Vector3[] Transitions, List<MenusBlock.Menu> MenuInstances)
        {
            foreach (var instance in Instances)
            {
                Transitions[instance.BUTTONcursorID].X = instance.CursorTransition.X;
                Transitions[instance.BUTTONcursorID].Z = instance.CursorTransition.Y;
                Transitions[instance.BUTTONcursorID].Y = MenuInstances[instance.menuID].Panel.Transitions[0].Y * (instance.NotSelectable(0) ? 0 : 1);
            }
        }

        /// <summary>
        /// Sets the shader's active cursor to the first menu whose ID matches; if none matches, the
        /// parameter keeps its old value.
        /// </summary>
        public static void OnEnabled(int newMenuID)
        {
            foreach (var instance in Instances)
            {
                if (instance.menuID == newMenuID)
                {
                    Draws.Effect.Parameters["IndexCursorGUI"].SetValue(instance.BUTTONcursorID);
                    break;
                }
            }
        }

        /// <summary>
        /// Sends stick input only to the first menu whose ID matches the current menu; other menus
        /// keep their selection.
        /// </summary>
        public static void HandleInputAllInstances(int currentMenuIndex, Vector2 dir)
        {
            foreach (var instance in Instances)
            {
                if (instance.menuID == currentMenuIndex)
                {
                    instance.HandleInput(dir);
                    break;
                }
            }
        }

        protected abstract void Render();

        /// <summary>
        /// Places items at the centres of equal cells across the screen. With 8 items vertically,
        /// item 0 sits at y 0.0625 and item 7 at 0.9375, all at x 0.5.
        /// </summary>
        protected void Initialize1DList(bool isVertical)
        {
            for (int i = 0; i < MaxItems; i++)
            {
                if (isVertical)
                    ItemPositionAsRatio[i] = new Vector2(0.5f, (i + 0.5f) / MaxItems);
                else
                    ItemPositionAsRatio[i] = new Vector2((i + 0.5f) / MaxItems, 0.5f);
            }
        }

        /// <summary>
        /// Debug menu: one column of eight rows showing network and memory info, where
        /// TriggerAction toggles or cycles the setting in the selected row.
        /// </summary>
        public class ChooseDebugT : ScreenChoice
        {
            /// <summary>
            /// Member order fixes each row's position and the value TriggerAction switches on; the
            /// eight members match MaxItems.
            /// </summary>
            enum Item
	        {
                NetworkProtocol,
                MemInfo,
                SimulatedLatency,
                FrameBetweenPackets,
                ShowClockDiff,
                ShowRemoteVersion,
                Screenshot,
                Keyboard,
	        }

            public bool ShowClockDiff = false;
            public bool ShowTimeCpu = false;
            public bool ShowRemoteVersion = false;
            private int executionCount = 0;
            private int WorldVertexCount = 0;

            /// <summary>
            /// Values shown at the last complete Render; -1 means nothing has been drawn yet, which
            /// keeps UpToDate false.
            /// </summary>
            int drawnSimulateLatency = -1;
            int drawnFBPauto = -1;
            int drawnFBPvalue = -1;
            int drawnKeyboard = -1;
            int drawnShowClockDiff = -1;
            int LastDrawFrame = -1;

            /// <summary>
            /// True when the last full draw is under 15 frames old and the shown latency mode, sync
            /// settings and clock-diff flag still match the live values. Drawn on frame 100, it
            /// stays true through frame 114 if nothing changed and turns false on frame 115.
            /// </summary>
            public bool UpToDate
            {
                get
                {
                    if (MaximinusGame.CurrentFrame - LastDrawFrame < 15
                        && drawnSimulateLatency == (int)Maximinus.Networking.Utils.SimulatedQuality
                        && drawnFBPauto == (NetGame.FrameBetweenPackets.IsAutomatic ? 1 : 0)
                        && drawnFBPvalue == NetGame.FrameBetweenPackets.Value
                        && drawnShowClockDiff == (this.ShowClockDiff ? 1 : 0))
                        return true;
                    else
                        return false;
                }
            }

            /// <summary>
            /// 8 items in 1 column and 8 rows, a 600x720 panel texture, 600x90 buttons and a panel
            /// ratio of 0.9.
            /// </summary>
            public ChooseDebugT()
                : base(8, 1, 8, 600, 720, 600, 90, 0.9f)
            {
                Initialize1DList(true);
            }

            public override bool NotSelectable(int selectionParameter)
            {
                return false;
            }

            void RenderItem(string value, Item item)
            {
                RenderItem(value, item, 40);
            }

            void RenderItem(string value, Item item, int offsetX)
            {
                // The row's y is its enum index times viewport height over MaxItems; on a
                // 720-pixel screen SimulatedLatency (index 2) is drawn at y 180.
                MenusBlock.DrawStringOutlined(value, MaximinusGame.Draw2D.Font, new Vector2(offsetX, ((int)item) * MaximinusGame.ViewportSize.Y / MaxItems), Color.White, 1, 0, false);
            }

            protected override void Render()
            {
                // Draws nothing while MenusBlock.ReadyToPreRender is set.
                if (MenusBlock.ReadyToPreRender)
                {
                    return;
                }

                try
                {
                    int networkSimulation = (int)Maximinus.Networking.Utils.SimulatedQuality;
                    int FrameBetweenPacketsAuto = NetGame.FrameBetweenPackets.IsAutomatic ? 1 : 0;
                    int FrameBetweenPacketsValue = NetGame.FrameBetweenPackets.Value;
                    int keyboardLayout = 0;
                    int showClockDiff = (this.ShowClockDiff ? 1 : 0);

                    RenderItem("PROTOCOL " + NetGame.LocalProtocolVersion, Item.NetworkProtocol);
                    // Byte counts become whole megabytes by integer division, so 5,000,000 bytes
                    // shows as 4 MB.
                    RenderItem("MANAGED " + GC.GetTotalMemory(false) / 1024 / 1024 + " MB" + "\nUNMANAGED " + MemoryUsage.GraphicsVariableDataSize / 1024 / 1024 + " MB" + "\nEXCEPTION COUNT " + BlockBaseGame.ExceptionCount, Item.MemInfo);

                    //refresh size every 10th frame
                    if (executionCount++ % 10 == 0)
                    {
                        WorldVertexCount = BlockData.LevelData.Current.VertexCount;
                    }

                    // Second column on the MemInfo row, starting at half the viewport width.
                    RenderItem("SHOW TIME CPU ? " + ShowTimeCpu.ToString()
                        + "\nTIME PREDICTION " + NetReceive.PredictionTimeMS
                        + "\nWORLD VERTEX "+BlockData.PrintBigNumber.Format(WorldVertexCount), Item.MemInfo, MaximinusGame.ViewportSizePoint.X/2);
                    RenderItem("NETWORK SIMULATION\t" + ((Maximinus.Networking.Utils.NetSimulatedQuality)networkSimulation).ToString(), Item.SimulatedLatency);
                    // Shows 30 divided by frames per packet as the rate, by integer division: a
                    // value of 2 shows 15 HERTZ and 4 shows 7.
                    RenderItem("SYNC RATE\t" + ((NetGame.FrameBetweenPackets.IsAutomatic) ? "AUTO " : "MANUAL ") + (30 / (NetGame.FrameBetweenPackets.Value)) + " HERTZ", Item.FrameBetweenPackets);
                    RenderItem("SHOW CLOCK DIFF ?\t" + ShowClockDiff.ToString(), Item.ShowClockDiff);
                    RenderItem("SHOW REMOTE VERSION ?\t" + ShowRemoteVersion.ToString(), Item.ShowRemoteVersion);
                    // The snapshots update only after every row has drawn; if drawing throws, the
                    // catch skips them and UpToDate stays false.
                    drawnSimulateLatency = networkSimulation;
                    drawnFBPauto = FrameBetweenPacketsAuto;
                    drawnFBPvalue = FrameBetweenPacketsValue;
                    drawnKeyboard = keyboardLayout;
                    drawnShowClockDiff = showClockDiff;
                    LastDrawFrame = MaximinusGame.CurrentFrame;
                }
                catch (Exception)
                {}
            }

            /// <summary>
            /// Applies the action for the selected row; Screenshot and Keyboard rows do nothing.
            /// </summary>
            public void TriggerAction()
            {
                switch ((Item)this.Selection)
                {
                    case Item.Screenshot:
                        break;
                    case Item.NetworkProtocol:
                        // Cycles the protocol version through 0 up to maxVersion minus one; with
                        // maxVersion at 3 it goes 0, 1, 2, 0.
                        NetGame.LocalProtocolVersion = ((NetGame.LocalProtocolVersion + 1) % ((int)(NetGame.NetProtocolVersion.maxVersion)));
                        break;
                    case Item.MemInfo:
                        this.ShowTimeCpu = !this.ShowTimeCpu;
                        break;
                    case Item.SimulatedLatency:
                        // Advances the simulated network quality to the next enum value.
                        Maximinus.Networking.Utils.SimulatedQuality = (Maximinus.Networking.Utils.NetSimulatedQuality)((int)Maximinus.Networking.Utils.SimulatedQuality + 1);
                        break;
                    case Item.FrameBetweenPackets:
                        NetGame.FrameBetweenPackets.Switch();
                        break;
                    case Item.ShowClockDiff:
                        this.ShowClockDiff = !this.ShowClockDiff;
                        break;
                    case Item.ShowRemoteVersion:
                        this.ShowRemoteVersion = !this.ShowRemoteVersion;
                        // Marks the player list as out of date so it is drawn again with or
                        // without versions.
                        NetPlayerList.RenderUpToDate = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Session browser: filters the available network sessions, sorts them best first and draws
        /// up to eight of them, one per row.
        /// </summary>
        public class ChooseSessionT : ScreenChoice
        {
            /// <summary>
            /// False forces the next Render to rebuild and re-sort the list and reset the selection
            /// to the top.
            /// </summary>
            public bool UpToDate=false;

            /// <summary>
            /// Indexes into AvailableSessions, best session first.
            /// </summary>
            List<int> SessionIndexesSorted;

            public ChooseSessionT()
                : base(8, 1, 8, 600, 650, 600, 81, 0.9f)
            {
                SessionIndexesSorted = new List<int>(MaxItems);
                Initialize1DList(true);
            }

            /// <summary>
            /// Rows past the end of the sorted list are blocked; with 3 sessions, rows 3 to 7
            /// cannot be chosen.
            /// </summary>
            public override bool NotSelectable(int selectionParameter)
            {
                return selectionParameter >= SessionIndexesSorted.Count;
            }

            /// <summary>
            /// Ranks by quality-of-service data. An available measurement beats an unavailable one.
            /// When both are available, round trips are compared in 100 ms buckets: 180 ms (bucket
            /// 1) beats 240 ms (bucket 2), while 120 ms and 190 ms tie and fall to the wait-time
            /// test. When both are unavailable, wait time decides. A new session without data never
            /// beats one with data. Any exception counts as not better.
            /// </summary>
            static bool IsNewSessionBetterThanPrevious(AvailableNetworkSession previousSession, AvailableNetworkSession newSession)
            {
                try
                {
                    if (newSession.QualityOfService.IsAvailable && !previousSession.QualityOfService.IsAvailable)
                        return true;
                    int NewLatencyClassified = (int)newSession.QualityOfService.AverageRoundtripTime.TotalMilliseconds / 100;
                    int PreviousLatencyClassified = (int)previousSession.QualityOfService.AverageRoundtripTime.TotalMilliseconds / 100;
                    if (newSession.QualityOfService.IsAvailable && previousSession.QualityOfService.IsAvailable)
                    {
                        if (NewLatencyClassified < PreviousLatencyClassified)
                            return true;
                        else if (NewLatencyClassified == PreviousLatencyClassified)
                            return IsNewSessionShorterWaitTimeThanPrevious(previousSession, newSession);
                        else
                            return false;
                    }
                    if (!newSession.QualityOfService.IsAvailable && !previousSession.QualityOfService.IsAvailable)
                        return IsNewSessionShorterWaitTimeThanPrevious(previousSession, newSession);
                    else
                        return false;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            /// <summary>
            /// SessionProperties[2] holds the game phase: a session not in PreGame beats one that
            /// is. Next, a smaller SessionProperties[3] (seconds until the next game) wins. If
            /// either value is null, the result is "not better".
            /// </summary>
            static bool IsNewSessionShorterWaitTimeThanPrevious(AvailableNetworkSession previousSession, AvailableNetworkSession newSession)
            {
                try
                {
                    int? PreviousState = previousSession.SessionProperties[2];
                    int? NewState = newSession.SessionProperties[2];
                    if (PreviousState != null && NewState != null && ((PreviousState == (int)NetGame.StateT.PreGame) != (NewState == (int)NetGame.StateT.PreGame)))
                    {
                        return !((NewState == (int)NetGame.StateT.PreGame));
                    }
                    int? WaitRemainingA = previousSession.SessionProperties[3];
                    int? WaitRemainingB = newSession.SessionProperties[3];
                    if (WaitRemainingB != null && WaitRemainingA != null && WaitRemainingA != WaitRemainingB)
                    {
                        return WaitRemainingB < WaitRemainingA;
                    }
                    return false;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            /// <summary>
            /// Maps the selected row to its index in AvailableSessions; the list must be non-empty
            /// for this to return.
            /// </summary>
            public int SessionChosenIndex
            {
                get
                {
                    return SessionIndexesSorted[Selection];
                }
            }

            /// <summary>
            /// A session qualifies only if it exists, has an open public slot, and its property 7
            /// is set and equals the local protocol version.
            /// </summary>
            static bool SessionChooseable(AvailableNetworkSession session)
            {
                int? protocolVersion;
                return ( session != null
                    && session.OpenPublicGamerSlots > 0
                    && (protocolVersion = session.SessionProperties[7])!=null
                    && session.SessionProperties[7].Value == NetGame.LocalProtocolVersion);
            }

            protected override void Render()
            {
                try
                {
                    // Rebuilds the sorted list by insertion. Each qualifying session goes in
                    // before the first entry it beats, otherwise at the end, so sessions that
                    // compare equal keep their discovery order.
                    if (!UpToDate)
                    {
                        Selection = 0;
                        PreviousSelection = 0;
                        ChangeTime = 0;
                        this.SessionIndexesSorted.Clear();
                        for (int indexNewSession = 0; indexNewSession < Maximinus.Networking.Utils.AvailableSessions.Count; indexNewSession++)
                        {
                            if (SessionChooseable(Maximinus.Networking.Utils.AvailableSessions[indexNewSession]))
                            {
                                bool inserted = false;
                                for (int indexSessionSorted = 0; !inserted && indexSessionSorted < SessionIndexesSorted.Count; indexSessionSorted++)
                                {
                                    if (IsNewSessionBetterThanPrevious(
                                        Maximinus.Networking.Utils.AvailableSessions[SessionIndexesSorted[indexSessionSorted]],
                                        Maximinus.Networking.Utils.AvailableSessions[indexNewSession]))
                                    {
                                        SessionIndexesSorted.Insert(indexSessionSorted, indexNewSession);
                                        inserted = true;
                                    }
                                }
                                if (!inserted)
                                {
                                    this.SessionIndexesSorted.Add(indexNewSession);
                                }
                            }
                        }
                    }

                    // Row height; on a 720-pixel screen it is 90, giving an 86-pixel-high
                    // thumbnail that is 86*16/9 = 152 pixels wide.
                    int ItemSize = MaximinusGame.ViewportSizePoint.Y / MaxItems;
                    if (this.SessionIndexesSorted.Count > 0)
                    {
                        for (int i = 0; i < Math.Min(MaxItems, SessionIndexesSorted.Count); i++)
                        {
                            AvailableNetworkSession session = Maximinus.Networking.Utils.AvailableSessions[SessionIndexesSorted[i]];
                            Rectangle thumbRect = new Rectangle(MaximinusGame.ViewportSizePoint.X / 8 - 25, i * MaximinusGame.ViewportSizePoint.Y / MaxItems + 2, (ItemSize - 4) * 16 / 9, (ItemSize - 4));
                            // A failure while drawing one session skips only that row.
                            try
                            {
                                // Three text lines per row, spaced ItemSize/4 apart by integer
                                // division (22 pixels at a row height of 90).
                                float Y1pos = i * MaximinusGame.ViewportSize.Y / MaxItems + ItemSize * 0.03f; float Y2pos = Y1pos + ItemSize / 4; float Y3pos = Y2pos + ItemSize / 4;
                                float X1pos = thumbRect.X + thumbRect.Width + 40;
                                int gamerCount = session.CurrentGamerCount;
                                MenusBlock.DrawStringOutlined(gamerCount.ToString("0"), MaximinusGame.Draw2D.FontTitle, new Vector2(X1pos - 30, Y1pos - 10), Color.Red, 1f, 2, false);
                                // A single gamer gets a trailing space in place of the S.
                                MenusBlock.DrawStringOutlined("GAMER" + (gamerCount > 1 ? "S" : " ") + (session.QualityOfService.IsAvailable? " / LATENCY " : ""), MaximinusGame.Draw2D.Font, new Vector2(X1pos, Y1pos), Color.White, 1f, 2, false);
                                // Shows half the average round trip in milliseconds, capped at
                                // 999.
                                if(session.QualityOfService.IsAvailable)
                                    MenusBlock.DrawStringOutlined(Math.Min(999,(int)session.QualityOfService.AverageRoundtripTime.TotalMilliseconds / 2) + " MS", MaximinusGame.Draw2D.Font, new Vector2(X1pos + MaximinusGame.Draw2D.Font.MeasureString("GAMERS / LATENCY ").X, Y1pos), Color.Gold, 1f, 2, false);
                                MenusBlock.DrawStringOutlined("HOST " + FormatGamerTag(session.HostGamertag), MaximinusGame.Draw2D.Font, new Vector2(X1pos, Y3pos), Color.White, 1f, 2, false);
                                int? waitRemaining = session.SessionProperties[3];
                                if (waitRemaining != null)
                                {
                                    MenusBlock.DrawStringOutlined("NEW GAME IN " , MaximinusGame.Draw2D.Font, new Vector2(X1pos, Y2pos), Color.White, 1f, 2, false);
                                    // The countdown is red while time remains and green at zero.
                                    MenusBlock.DrawStringOutlined(waitRemaining + " SECOND" + (waitRemaining != 1 ? "S" : ""), MaximinusGame.Draw2D.Font, new Vector2(X1pos + MaximinusGame.Draw2D.Font.MeasureString("NEW GAME IN ").X, Y2pos), (waitRemaining > 0 ? Color.Red : Color.Green), 1f, 2, false);
                                }
                                // Property 0 picks the level; its thumbnail is cut from
                                // LevelThumbsSource using the rectangle ChooseLevel's Render
                                // recorded for that level.
                                MenusBlock.SB.Draw(MenusBlock.LevelThumbsSource, thumbRect, ChooseLevel.ThumbSourceRects[(int)session.SessionProperties[0]], Color.White);
                            }
                            catch (Exception)
                            {
                                continue;
                            }
                        }
                    }
                    else
                    {
                        MenusBlock.DrawStringOutlined("NO SESSIONS FOUND", MaximinusGame.Draw2D.Font, MaximinusGame.ViewportSize / 2, Color.White, 1f, 2);
                    }

                    // Set only after a full pass, so a list rebuilt here is not rebuilt again
                    // until something clears the flag.
                    UpToDate = true;
                }
                catch (Exception e)
                {
                    Maximinus.Utils.DebugOut(e);
                    // On failure the list is emptied, which blocks every row and yields an empty
                    // choice.
                    SessionIndexesSorted.Clear();
                }
            }

            /// <summary>
            /// Passes the host tag through SafeNetName and cuts it to 15 characters; on any
            /// exception it returns an empty string.
            /// </summary>
            static string FormatGamerTag(string HostGamertag)
            {
                try
                {
                    string safeName = Maximinus.Utils.SafeNetName(HostGamertag);
                    return safeName.Length > 15 ? safeName.Substring(0, 15) : safeName;
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Bot count menu: one row of seven choices labelled 1 to 7.
        /// </summary>
        public class ChooseBotsT : ScreenChoice
        {
            public ChooseBotsT()
                : base(7, 7, 1, 600, 80, 75, 80, 0.85f)
            {
                // Spreads the seven centres between 10% and 90% of the width: item 0 at about x
                // 0.157 and item 6 at about 0.843.
                for (int i = 0; i < MaxItems; i++)
                    ItemPositionAsRatio[i] = new Vector2(MathHelper.Lerp(0.1f, 0.9f, (i+0.5f) / MaxItems), 0.5f);
            }

            public override bool NotSelectable(int selectionParameter)
            {
                return false;
            }

            protected override void Render()
            {
                for (int i = 0; i < MaxItems; i++)
                    MenusBlock.DrawStringOutlined((i + 1).ToString(), MaximinusGame.Draw2D.FontTitle, MaximinusGame.ViewportSize * ItemPositionAsRatio[i], Color.White, 1, 2);
            }
        }

        /// <summary>
        /// Level menu: a 3x3 grid of level thumbnails loaded from content. Its grid positions and
        /// thumbnail rectangles are computed while drawing.
        /// </summary>
        public class ChooseLevelT : ScreenChoice
        {
            public Texture2D[] Thumbs;

            /// <summary>
            /// Screen rectangle of each drawn level button, also read by the session list to find a
            /// level's thumbnail.
            /// </summary>
            public readonly Rectangle[] ThumbSourceRects;

            public ChooseLevelT()
                : base(9, 3, 3, 900, 650, 225, 162, 1.0f)
            {
                Thumbs = new Texture2D[MaxItems];
                ThumbSourceRects = new Rectangle[MaxItems];
                for (int i = 0; i < MaxItems; i++)
                {
                    try
                    {
                        // Loads thumb0 to thumb8; a load that throws leaves that slot null, which
                        // makes the level unselectable.
                        Thumbs[i] = MaximinusGame.ContentManager.Load<Texture2D>("UI/LevelThumbs/thumb" + i.ToString("0"));
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }

            public override bool NotSelectable(int selectionParameter)
            {
                return Thumbs[selectionParameter] == null;
            }

            /// <summary>
            /// Computes each button's centre and draws it, storing positions as it goes. Until this
            /// first runs, every ItemPositionAsRatio entry is zero, so the cursor glide uses the
            /// origin.
            /// </summary>
            protected override void Render()
            {
                int n = 0;
                for (int j = 0; j < LayoutY; j++)
                {
                    for (int i = 0; i < LayoutX; i++)
                    {
                        // Spaces columns from 1/4-0.05 to 3/4+0.05, giving x ratios 0.2, 0.5 and
                        // 0.8 for three columns; rows follow the same rule.
                        var ratio = new Vector2(MathHelper.Lerp(1.0f / (LayoutX + 1) - 0.05f, (float)LayoutX / (LayoutX + 1) + 0.05f, i / (float)(LayoutX - 1)),
                            MathHelper.Lerp(1.0f / (LayoutY + 1) - 0.05f, (float)LayoutY / (LayoutY + 1) + 0.05f, j / (float)(LayoutY - 1)));
                        ItemPositionAsRatio[n] = ratio;
                        // Centres the button on that point; on a 1280-pixel-wide screen the first
                        // column's centre is 256 and its left edge is 256-112 = 144.
                        var rect = new Rectangle((int)(ratio.X * MaximinusGame.ViewportSizePoint.X) - ButtonWidth / 2,
                            (int)(ratio.Y * MaximinusGame.ViewportSizePoint.Y) - ButtonHeight / 2,
                            ButtonWidth, ButtonHeight);
                        // Only loaded levels are drawn and given a rectangle, so ThumbSourceRects
                        // stays empty for missing ones.
                        if (!NotSelectable(n))
                        {
                            MenusBlock.SB.Draw(MaximinusGame.Draw2D.BlankTex, rect, Color.White);
                            ThumbSourceRects[n] = rect;
                            // Shrinks the rectangle by 2 pixels on each side so the white blank
                            // texture behind it shows as a border around the thumbnail.
                            rect.X += 2;
                            rect.Y += 2;
                            rect.Width -= 4;
                            rect.Height -= 4;
                            MenusBlock.SB.Draw(Thumbs[n], rect, Color.White);
                        }
                        n++;
                    }
                }
            }
        }
    }
}
