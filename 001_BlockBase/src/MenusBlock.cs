/*
 * Builds and drives the game's front-end menus. PreLoad creates every menu as a list of buttons
 * (null entries are empty rows), stores button and menu IDs in static fields and attaches info
 * panels to menus by index. PreRender then draws each caption once into a shared atlas, creates
 * the MenusBlock GUI from it and renders each panel into its own target. Each frame Update
 * recomputes which buttons are usable and animates per-button transitions indexed by button ID.
 * Input moves the selection, and TriggerAction, ChangeMenu and Menu.Back switch currentMenuIndex,
 * an index into MenuInstances.
 */
using System;
using System.Collections.Generic;
using Maximinus;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using static Maximinus.Utils;
using Networking = Maximinus.Networking;
using System.Text;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;

namespace BlockBase
{
	/// <summary>
	/// The GUI instance for all menu buttons; it is created only at the end of PreRender's first
	/// pass, once the button atlas exists, and is assigned to Menus.
	/// </summary>
	public class MenusBlock : GUI
	{
		/// <summary>
		/// Passes the static Render atlas to the base GUI, so Render must already hold the drawn
		/// button atlas when this runs, as it does in PreRender.
		/// </summary>
		public MenusBlock()
			: base(Render, "GUImenus",0.1f,false)
		{
			Enabled = true;
		}

		#region Pre calculate stuffs
		/// <summary>
		/// Button IDs filled by the out parameters of the Button constructor in PreLoad; until then
		/// they are all 0. Menu.Update uses them as indexes into Transitions.
		/// </summary>
		private static int BUTTONmainDeathMatch;
		private static int BUTTONmainTraining ;
		private static int BUTTONmainFreeRoam;
		private static int BUTTONmainPurchase;
		private static int BUTTONmainGarage;
		private static int BUTTONmainControls;
		private static int BUTTONmainCredits;
		private static int BUTTONmainQuit;
		
		private static int BUTTONconfirmQuit;
		private static int BUTTONcancelQuit;

		private static int BUTTONpauseResume;
		private static int BUTTONpauseControls;
		private static int BUTTONpauseMainMenu;
		
		private static int BUTTONconfirmQuitToMainMenu;
		private static int BUTTONcancelQuitToMainMenu;

		private static int BUTTONcolorCursor;

		private static int BUTTONcancelMulti;
		private static int BUTTONerrorPurchaseSignIn;
		private static int BUTTONcancelErrorPurchase;
		private static int BUTTONerrorLiveSignIn;
		private static int BUTTONcancelErrorLive;
		private static int BUTTONerrorTrialPurchase;
		private static int BUTTONerrorTrialLevelPurchase;
		private static int BUTTONcancelErrorTrial;
		private static int BUTTONcancelErrorLevelTrial;
		private static int BUTTONcancelMultiError;
		private static int BUTTONmultiGameSettingsLevel;
		private static int BUTTONmultiGameSettingsDuration;
		private static int BUTTONmultiInvite;
		private static int BUTTONmultiLaunchNetworkGame;
		private static int BUTTONduration0;
		private static int BUTTONduration1;
		private static int BUTTONduration2;
		private static int BUTTONconfirmQuitSession;
		private static int BUTTONcancelQuitSession;
		private static int BUTTONpauseHostRestartGame;
		private static int BUTTONpauseHostNewGame;
		private static int BUTTONresultsHostRestartGame;
		private static int BUTTONresultsHostNewGame;

		private static int BUTTONbotModeFreeForAll;
		private static int BUTTONbotModeLoneWolf;
		private static int BUTTONbotGameOverRestart;
		private static int BUTTONbotGameOverMainMenu;

		private static int BUTTONpauseDebug;

		/// <summary>
		/// Public so other code can pass them to NetCallbacks.TriggerMenuAction, as the
		/// session-list refresh in HandleInput does.
		/// </summary>
		public static int BUTTONmultiFindLive,BUTTONmultiCreateLive,BUTTONmultiFindSystemLink,BUTTONmultiCreateSystemLink;
		
		//List Rendering
		
		private static List<Menu> MenuInstances = new List<Menu>();
		
		/// <summary>
		/// Menu IDs, each equal to the menu's position in MenuInstances when built; IDpressA is
		/// built first and so is 0.
		/// </summary>
		public static int IDmain;
		public static int IDpressA;
		public static int IDconfirmQuit;
		public static int IDpause;
		public static int IDcontrols;
		public static int IDcredits;
		public static int IDconfirmQuitToMainMenu;
		public static int IDgarage;
		public static int IDchooseLevel;
		public static int IDmultiplayer;

		public static int IDerrorPurchase;
		public static int IDerrorLiveNotAllowed;
		public static int IDerrorTrial;
		public static int IDerrorTrialLevel;
		public static int IDmultiLoading;
		public static int IDmultiError;

		public static int IDmultiChooseGameSettings;

		public static int IDchooseGameDuration;
		public static int IDconfirmQuitSession;
		public static int IDchooseSession;
		public static int IDwatchingPostGameResults;

		public static int IDchooseBotCount;
		public static int IDchooseBotMode;
		public static int IDbotGameOver;

		public static int IDdebug;
		
		/// <summary>
		/// Panels not tied to a menu (built with screen index -1); Panel.Update gives them their
		/// own visibility rules by reference comparison.
		/// </summary>
		private static PanelCustom PanelScores;
		private static PanelCustom PanelNewVersionAvailable;
		/// <summary>
		/// False until PreRender has drawn PanelNewVersionAvailable once; after that it is not
		/// redrawn.
		/// </summary>
		private static bool PanelNewVersionAvailableUpToDate = false;

		/// <summary>
		/// Texture for one atlas cell: it sets the cell size in Button.Render and PreRender and is
		/// the framed background of panels.
		/// </summary>
		public static Texture2D Background;
		/// <summary>
		/// Sprite batch shared by every draw in this class; Panel.Render and PreRender begin and
		/// end it, and callbacks draw through it while it is open.
		/// </summary>
		public static SpriteBatch SB;
		/// <summary>
		/// Atlas holding every button caption and cursor, created in PreRender and handed to the
		/// MenusBlock constructor.
		/// </summary>
		public static RenderTarget2D Render;
		
		#region Garage
		/// <summary>
		/// Paint-shop state: the chosen tank color as a 0..1 position along a fixed color band,
		/// plus the band's drawing and the geometry of its cursor.
		/// </summary>
		public class Garage
		{
			/// <summary>
			/// Position along colorsBand; clamped with clampRatio when the stick changes it, and
			/// saved as a byte when leaving the paint shop.
			/// </summary>
			public static float ColorChosen=2.0f/7.0f;
			
			//Custom code for garage for better visuals
			private static readonly float MaxBlack=1.0f/4.0f;
			/// <summary>
			/// Eight stops sampled by ColorByRatioStatic, spread evenly over 0..1 so each of the
			/// seven gaps covers 1/7; the first stop is a dark grey at MaxBlack rather than pure
			/// black.
			/// </summary>
			private static readonly Color[] colorsBand=new Color[]
			{
				new Color(new Vector3(MaxBlack,MaxBlack,MaxBlack)),
				new Color(new Vector3(1.0f,1.0f,1.0f)),
				new Color(new Vector3(1.0f,0.0f,0.0f)),
				new Color(new Vector3(1.0f,0.4f,0.0f)),
				new Color(new Vector3(1.0f,1.0f,0.0f)),
				new Color(new Vector3(0.0f,1.0f,1.0f)),
				new Color(new Vector3(0.0f,0.0f,1.0f)),
				new Color(new Vector3(1.0f,0.0f,1.0f))
			};
			#region PanelRendering
			/// <summary>
			/// Fraction of the track span trimmed from each end of the cursor track in
			/// MenusBlock.BuildVertices; with a span of 12 units, 1 unit is removed at each side.
			/// </summary>
			public const float GapXasRatio=1f/12f;
			/// <summary>
			/// Pixel width of the paint-shop panel render target.
			/// </summary>
			public const int Width = 600;
			public const float PanelRatioY=0.73f;
			
			/// <summary>
			/// World-space ends of the cursor track: taken from the last created Item in PreLoad,
			/// then narrowed in MenusBlock.BuildVertices.
			/// </summary>
			public static Vector3 PanelStart,PanelEnd;
            public static Cursor buttonColorCursor;
            /// <summary>
            /// Render callback of the garage panel: draws a white frame and then the band one pixel
            /// column at a time, each column colored by its horizontal ratio.
            /// </summary>
            public static void RenderCB()
			{
				// Starts from the viewport and insets 50 pixels left and right and 20 top and
				// bottom, so a 600-wide viewport gives a 500-pixel band.
				Rectangle band=MaximinusGame.Viewport;
				band.X+=50;
				band.Y+=20;
				band.Width-=100;
				band.Height-=40;
				// The frame is 3 pixels larger on every side, so once the columns cover the inner
				// area only a 3-pixel white border remains.
				SB.Draw(MaximinusGame.Draw2D.BlankTex,new Rectangle(band.X-3,band.Y-3,band.Width+6,band.Height+6),Color.White);
				// Column x samples ratio x/width, so on a 500-pixel band column 250 uses ratio
				// 0.5.
				for(int x=0;x<band.Width;x++)
				{
					SB.Draw(MaximinusGame.Draw2D.BlankTex,new Rectangle(band.X+x,band.Y,1,band.Height),ColorByRatioStatic(1.0f*x/band.Width));
				}
			}
			#endregion
			
			/// <summary>
			/// Converts the ratio by truncation: the default 2/7 gives 72.857, stored as 72.
			/// </summary>
			public static byte ColorChosenAsByte => (byte) (ColorChosen*255);
			
			/// <summary>
			/// Maps a 0..1 ratio onto the band: the ratio is scaled by the seven gaps, the integer
			/// part picks the left stop and the fractional part, passed through Utils.SmoothStep,
			/// blends it with the next stop.
			/// </summary>
			public static Color ColorByRatioStatic(float ratio)
			{
				// At ratio 1 the left stop would be the last one and the next index would be past
				// the array, so the last stop is returned directly.
				if (ratio>=1.0f) return colorsBand[colorsBand.Length-1];
				// For ratio 0.5: 0.5 * 7 = 3.5, so stops 3 and 4 are blended by SmoothStep of 0.5.
				int indexLeft=(int)(ratio*(colorsBand.Length-1));
				return Color.Lerp(colorsBand[indexLeft],colorsBand[indexLeft+1],Utils.SmoothStep((ratio*(colorsBand.Length-1))%1));
			}
		}
		#endregion
	
		#region MenuClass
		/// <summary>
		/// Number of cells per atlas row; Button.Render and PreRender both use it to map a cell
		/// counter to a row and a column.
		/// </summary>
		private static readonly int CellPerLine = 6;
		/// <summary>
		/// One menu screen: an ordered list of buttons (null entries are empty rows), the index of
		/// the menu Back returns to, the current selection and an optional Panel registered by the
		/// Panel constructor.
		/// </summary>
		public class Menu
		{
			#region Use transition for menu
			/// <summary>
			/// Shared step speed passed to UpdateTransition for menu and button animations.
			/// </summary>
			public static float transitionSpeedButton=1.0f/7.0f;
			
			/// <summary>
			/// Driven toward shown or hidden by UpdateTransition in each Update; a value of 1 or
			/// more is treated as the menu having fully appeared.
			/// </summary>
			private float transitionMenu;
			public float TransitionMenu=> transitionMenu;
			#endregion
			
			#region Buttons and geometry
			/// <summary>
			/// Vertical step per row in the menu's layout units; every entry, separators included,
			/// takes one step.
			/// </summary>
			private const float Height = 0.08f;
			
			/// <summary>
			/// Index of this menu in MenuInstances, compared with currentMenuIndex to decide
			/// whether it is the one shown.
			/// </summary>
			private readonly int ID;
			/// <summary>
			/// Menu index Back falls back to; a negative value means no parent, and then Back only
			/// closes the pause menu.
			/// </summary>
			private readonly int back;
			public readonly List<Button> buttons;
			#endregion
			

			/// <summary>
			/// Index into buttons, not a button ID; the constructor, Update and UpdateInputDir keep
			/// it on a selectable entry.
			/// </summary>
			private int selection;
			public Panel Panel;

			/// <summary>
			/// Takes the next MenuInstances index as ID, returns it through IDtoCompute, picks the
			/// first selectable entry and registers itself; if no entry is selectable, selection
			/// falls back to 0.
			/// </summary>
			public Menu(out int IDtoCompute, int back, List<Button> buttons)
			{
				IDtoCompute = MenuInstances.Count;
				ID = IDtoCompute;
				this.back = back;
				this.buttons = buttons;
				transitionMenu = 0;

				selection = 0;
				while (NotSelectable(selection))
				{
					selection++;
					if(selection==buttons.Count) {selection=0;break;}
				}

				// On the duration menu the first selectable entry is the shortest duration;
				// stepping one further makes the middle entry the default, matching
				// GameSettings.DefaultDurationIndex 1 (4 minutes).
				if(!NotSelectable(selection) && buttons[selection].ID==BUTTONduration0 && !NotSelectable(selection+1) && buttons[selection+1].ID==BUTTONduration1) selection++;//Just a workaround

				// Added last, after ID was taken from Count, so ID stays equal to this menu's
				// position in the list.
				MenuInstances.Add(this);
			}

			/// <summary>
			/// Adds one quad per non-null button, stacked downward from a start chosen so the list
			/// is centred on 0.5: ten entries start at 0.5 + 0.4 = 0.9 and the last sits at 0.18.
			/// </summary>
			public void BuildVertices(List<Vertex> vertices)
			{
				float YstartButton = 0.5f + Height*buttons.Count / 2;
				const float XstartButton = 0.02f;
				
				foreach (Button button in buttons)
				{
					// The quad carries the button ID and its atlas UVs; uvStart and uvEnd are set
					// by Button.Render in PreRender's atlas pass, which runs before MenusBlock is
					// constructed.
					if(button!=null) new Item(vertices,button.ID,button.uvStart,button.uvEnd,XstartButton,YstartButton,null);	
					YstartButton -= Height;
				}
			}
			
			/// <summary>
			/// Per-frame animation and selectability pass. It runs for every menu, shown or not, so
			/// hidden menus also fade their buttons out. In Transitions, indexed by button ID, Y
			/// follows whether a button is usable and X whether it is the current selection.
			/// </summary>
			public void Update(Vector3[] Transitions)
			{
				// True only for the current menu while menus are enabled; it is the target that
				// every transition below moves toward.
				bool renderThisMenu = Menus.Enabled && ID==currentMenuIndex;
				
				// transitionMenu is the menu-wide fade that ordinary buttons follow and that gates
				// the default-selection fix below.
				UpdateTransition(ref renderThisMenu,ref transitionMenu,ref transitionSpeedButton);
				
				int cellCounter = 0;
				foreach (Button button in buttons)
				{
					if (button!=null)
					{
						// Special buttons recompute Selectable from game state each frame and
						// animate Y toward it, so they appear and vanish on their own; the first
						// matching branch wins.
						if (button.ID==BUTTONmainPurchase)
						{
							// Purchase is offered only in the trial.
							button.Selectable= renderThisMenu && Trial.IsTrial;
							UpdateTransition(ref button.Selectable,ref Transitions[button.ID].Y,ref transitionSpeedButton);
						}
						else
							
						if (button.ID==BUTTONmultiGameSettingsDuration|| button.ID==BUTTONmultiGameSettingsLevel || button.ID==BUTTONmultiLaunchNetworkGame)
						{
							// Game-settings controls are usable only by the session host.
							button.Selectable= renderThisMenu && Networking.Utils.IsHost;
							UpdateTransition(ref button.Selectable,ref Transitions[button.ID].Y,ref transitionSpeedButton);
						}
						else
						if (button.ID==BUTTONmultiInvite)
						{
							// Invite needs online communication that is not blocked for the active
							// controller and a Live player-match session.
							button.Selectable= renderThisMenu &&
									Networking.Utils.AllowOnlineCommunication(MaximinusGame.Input.PlayerIndex)
									!=GamerPrivilegeSetting.Blocked &&
									Networking.Utils.Type==NetworkSessionType.PlayerMatch;
							UpdateTransition(ref button.Selectable,ref Transitions[button.ID].Y,ref transitionSpeedButton);
						}
						else
						if (button.ID==BUTTONmultiFindLive|| button.ID==BUTTONmultiFindSystemLink
						                                   || button.ID==BUTTONmultiCreateLive|| button.ID==BUTTONmultiCreateSystemLink)
						{
							// Find and create entries stay disabled while a network request is
							// still running.
							button.Selectable= renderThisMenu && Networking.Utils.CanCallNewRequest;
							UpdateTransition(ref button.Selectable,ref Transitions[button.ID].Y,ref transitionSpeedButton);
						}
						else
						if (button.ID==BUTTONpauseHostRestartGame && !NetGame.IsNetworkGame)
						{ 
							// Offline, restart from pause is offered whenever the menu shows; this
							// branch has to come before the host check below, which would
							// otherwise hide it outside network games.
							button.Selectable= renderThisMenu; //Show in specific case
							UpdateTransition(ref button.Selectable,ref Transitions[button.ID].Y,ref Menus.transitionSpeedGlobal);
						}
						else
						if (button.ID==BUTTONpauseHostRestartGame || button.ID==BUTTONpauseHostNewGame)
						{
							// In a network game, restart and new game from pause only appear for
							// the host during play.
							button.Selectable = renderThisMenu && NetGame.IsNetworkGame && Player.LocalPlayer.NetPlayer.NetGamer!=null && Player.LocalPlayer.NetPlayer.NetGamer.IsHost
							                    && NetGame.IsPlaying;
							UpdateTransition(ref button.Selectable,ref Transitions[button.ID].Y,ref Menus.transitionSpeedGlobal);
						}
						else
						if (button.ID==BUTTONresultsHostRestartGame || button.ID==BUTTONresultsHostNewGame )
						{
							// Results-screen controls appear after the results have been shown for
							// a few seconds, and only for the host.
							button.Selectable=renderThisMenu && NetGame.IsNetworkGame && NetUpdate.BeenWatchingResultsForAFewSeconds;
							if(button.ID==BUTTONresultsHostRestartGame || button.ID==BUTTONresultsHostNewGame)
								button.Selectable&=Player.LocalPlayer.NetPlayer.NetGamer!=null && Player.LocalPlayer.NetPlayer.NetGamer.IsHost;
								UpdateTransition(ref button.Selectable,ref Transitions[button.ID].Y,ref Menus.transitionSpeedGlobal);
						}
						else
						if (button.ID==BUTTONbotGameOverRestart || button.ID==BUTTONbotGameOverMainMenu)
						{
							// Game-over buttons unlock 150 frames after FirstFrameInPostBotGame
							// was recorded.
							button.Selectable=renderThisMenu && (MaximinusGame.CurrentFrame-FirstFrameInPostBotGame)>150;
							UpdateTransition(ref button.Selectable,ref Transitions[button.ID].Y,ref Menus.transitionSpeedGlobal);
						}
						else
						if (button.ID==BUTTONpauseDebug)
						{
							// The debug entry appears only for developer players.
							button.Selectable=renderThisMenu && Player.LocalPlayer.IsDeveloper;
							UpdateTransition(ref button.Selectable,ref Transitions[button.ID].Y,ref Menus.transitionSpeedGlobal);
						}
						else
						{
							// Ordinary buttons keep their Selectable flag and follow the lower of
							// the global and menu transitions.
							Transitions[button.ID].Y = Math.Min(GUI.Menus.transitionGlobal,transitionMenu);
						}
						
						//Set Default option in menu if initial one is unselectable
						if(transitionMenu>=1 && ID!=IDmultiplayer && buttons[selection]!=null && !buttons[selection].Selectable)
						{   
							//Select first button in the menu
							for (int j = 0; j < buttons.Count; j++)
								if (!NotSelectable(j)) {selection = j; break;}
						}
						
						// Above, once the menu is fully shown, a selection resting on a disabled
						// button jumps to the first usable entry; the multiplayer menu is excluded
						// so the cursor stays put while its find and create entries are greyed
						// out. Here X tracks whether this row is the live selection; cellCounter
						// counts separators too, so it matches selection.
						bool isCurrentSelection = button.Selectable && cellCounter==selection;
						UpdateTransition(ref isCurrentSelection,ref Transitions[button.ID].X,ref transitionSpeedButton);
						
						// While the bot-mode menu is current, the highlighted button ID is copied
						// to ChooseBotMode and the explanation is marked stale, which makes
						// PreRender redraw that panel.
						if(ID== IDchooseBotMode && currentMenuIndex== IDchooseBotMode &&!NotSelectable(selection))
						{
							int tempID = buttons[selection].ID;
							if(RenderCallbacks.ChooseBotMode.Selection != tempID)
							{
								RenderCallbacks.ChooseBotMode.Selection = tempID;
								RenderCallbacks.ChooseBotMode.UpToDate = false;
							}
							
						}
					}

					cellCounter++;
				}
			}
			
			/// <summary>
			/// Handles a button edge for this menu: screen-specific shortcuts first, then A
			/// triggers the selected button and B or Back calls Back().
			/// </summary>
			public void HandleInput(Buttons b,Input.PressOrRelease pressOrRelease)
			{
				// Input is ignored until the splash is nearly done and while any load-screen
				// transition is under way.
				if (!MaximinusGame.SplashAlmostFinished || LoadScreen.Transition>0) return;

				// Only presses act; releases are dropped.
				if (pressOrRelease!=Input.PressOrRelease.Pressed) return;
				
				// Start closes the pause menu.
				if (ID == IDpause && b==Buttons.Start)
				{
					Back();
					return;
				}

				// Back on the loading screen cancels through Back(), which ends the pending
				// session.
				if (ID== IDmultiLoading && b==Buttons.Back)
				{
					Back();
					return;
				}
				
				// Info screens have no real buttons, so A just leaves them.
				if ((ID == IDgarage || ID == IDcredits || ID == IDcontrols) && b==Buttons.A)
				{
					Back();
					return;
				}
				
				// Level choice: in a network game it sets the session level and returns (to game
				// settings while in pre-game); a trial user picking a restricted level gets the
				// trial error; training goes on to the bot count; free-roam loads at once.
				if (ID==IDchooseLevel && b==Buttons.A)
				{
					if (NetGame.IsNetworkGame)
					{
						NetGame.Level = ScreenChoice.ChooseLevel.Selection;
						CurrentMenu.Back();
					} 
					else if(Trial.IsTrial && LevelIsRestricted(ScreenChoice.ChooseLevel.Selection))
					{
						ChangeMenu(IDerrorTrialLevel);
					}
					else if (!NetGame.IsFreeRoam)
						ChangeMenu(IDchooseBotCount);
					else
						LoadScreen.InitiateLoad(ScreenChoice.ChooseLevel.Selection);
					return;
				}
				
				if (ID == IDchooseBotCount && b == Buttons.A)
				{
					// Selection is 0-based, so the first entry means one bot; PreLoad sets the
					// inverse, Selection = Count - 1. The trial skips the bot-mode menu and loads
					// directly.
					Bot.Count=ScreenChoice.ChooseBots.Selection+1;
					if(!Trial.IsTrial) ChangeMenu(IDchooseBotMode);
					else LoadScreen.InitiateLoad(ScreenChoice.ChooseLevel.Selection);
					return;
				}
				
				// Joining only happens on an entry that ChooseSession reports selectable; the
				// loading menu is shown before the join call starts.
				if (ID==IDchooseSession && b==Buttons.A && !ScreenChoice.ChooseSession.NotSelectable(ScreenChoice.ChooseSession.Selection))
				{
					ChangeMenu(IDmultiLoading);
					Networking.Utils.JoinThisSession(ScreenChoice.ChooseSession.SessionChosenIndex);
					return;
				}
				
				// Y refreshes the list by repeating the find action for the current session type;
				// any other type backs out and breaks into the debugger.
				if (ID==IDchooseSession && b==Buttons.Y)
				{
					switch (Networking.Utils.Type)
					{
						case NetworkSessionType.PlayerMatch:
							NetCallbacks.TriggerMenuAction(BUTTONmultiFindLive);
							break;
						case NetworkSessionType.SystemLink:
							NetCallbacks.TriggerMenuAction(BUTTONmultiFindSystemLink);
							break;
						default:
							CurrentMenu.Back();
							BreakDebugger();
							break;
					}
					return;
				}

				// On the debug screen A is routed to ChooseDebug instead of the button list.
				if (ID == IDdebug && b == Buttons.A && pressOrRelease==Input.PressOrRelease.Pressed)
				{
					ScreenChoice.ChooseDebug.TriggerAction();
					return;
				}

				if (b == Buttons.A)
				{
					// A separator or a disabled button under the selection does nothing.
					Button currentSelectedButton = buttons[selection];
					if(currentSelectedButton!=null && currentSelectedButton.Selectable) TriggerAction(currentSelectedButton.ID);
				}
				else if (b == Buttons.B || b == Buttons.Back)        Back();
			}

			/// <summary>
			/// Reads the combined stick direction each frame while menus are enabled: the
			/// ScreenChoice widgets of this menu get it first, then vertical motion moves the
			/// selection and, in the paint shop, horizontal motion changes the color.
			/// </summary>
			public void UpdateInputDir()
			{
				Vector2 pos = InputV3.DirectionAllSticksCombined;

				ScreenChoice.HandleInputAllInstances(ID,pos);
				
				// Stops here if the selection rests on a separator, which also leaves the garage
				// color unchanged.
				Button currentSelectedButton = buttons[selection];
				if(currentSelectedButton==null) return;
				// Moves only on a firm push past 0.75 and once the current button's highlight has
				// risen above 0.9; the newly selected button must build up its own highlight
				// again, which paces repeated moves while the stick is held.
				if (Math.Abs(pos.Y) > 0.75f &&Menus.Transitions[currentSelectedButton.ID].X>0.9f)
				{
					do
					{
						// Up (positive Y) lowers the index, which is higher on screen because
						// BuildVertices stacks from the top, and wraps: with 4 entries, index 0
						// pushed up gives (0 + 4 - 1) % 4 = 3. Separators and disabled entries are
						// skipped.
						selection = (selection + buttons.Count - Math.Sign(pos.Y)) % buttons.Count;
					} while (NotSelectable(selection));
				}

				// 0.2 dead zone; a full push adds 0.02 per frame before clamping, and the local
				// tank color is updated and sent at once.
				if (ID == IDgarage && Math.Abs(pos.X)>0.2f)
				{
					Garage.ColorChosen = clampRatio(Garage.ColorChosen + pos.X/50);
					Tank.Colors[Player.LocalPlayer.Index] = Garage.ColorByRatioStatic(Garage.ColorChosen).ToVector3();
				    Tank.SendNewColors();
				}
			}

			/// <summary>
			/// Stores the garage color as a single byte; queued on the save thread when leaving the
			/// paint shop.
			/// </summary>
			private static void SaveCB()
			{
				byte[] saveVector = new byte[1];
				saveVector[0] = Garage.ColorChosenAsByte;
				Maximinus.Storage.Save(saveVector);
			}

			/// <summary>
			/// Leaves this menu: first side effects (ending a pending session, queuing the color
			/// save), then navigation, which several menus override based on how they were reached
			/// or on the network game state.
			/// </summary>
			public void Back()
			{
				if (ID == IDmultiLoading)
				{
					NetGame.RequestEndSession(true);
				} else if (ID == IDgarage)
				{
					// The save is queued as a ThreadTask on Updates.ThreadSave rather than written
					// here.
					Updates.ThreadSave.AddTask(new Maximinus.Threading.ThreadTask(SaveCB));
				}

				// Root menus: pause closes the menu layer to resume play; the others stay open.
				if (back < 0)
				{
					if (ID == IDpause) Menus.Enabled = false;
				}
				else
				{
					// Confirm-quit opened with QuitWasCalledFromGameplay set drops straight back
					// into the game instead of returning to pause.
					if (ID == IDconfirmQuitToMainMenu && QuitWasCalledFromGameplay)
					{
						Menus.Enabled = false;
					}
					else if (ID == IDcontrols && ControlsWasCalledFromPause)
					{
						// Controls reached from pause return to pause, not to their stored parent
						// IDmain.
						ChangeMenu(IDpause);
					} else if(ID==IDmultiError)
					{
						// Network error returns to the intro level when in another level, or to
						// its stored parent, the multiplayer menu, when already in the intro.
						if(!Updates.IsIntro) LoadScreen.InitiateLoad(Updates.IntroLevelIndex);
						else ChangeMenu(back);
					}
					else if (ID== IDconfirmQuitSession && NetGame.State== NetGame.StateT.PreGame)
					{
						// Quit-session's stored parent is 0 (the PRESS A menu); in pre-game and
						// post-game it returns to settings or to results instead.
						ChangeToGameSettings();
					}
					else if (ID== IDconfirmQuitSession && NetGame.State== NetGame.StateT.PostGame)
					{
						ChangeToPostGameResults();
					} else if (ID==IDchooseLevel && NetGame.State== NetGame.StateT.PreGame)
					{
						// A level choice made for a network game in pre-game returns to game
						// settings rather than to IDmain.
						ChangeToGameSettings();
					}
					else ChangeMenu(back);
				}
			}

			/// <summary>
			/// Separators (null) and disabled buttons count as not selectable.
			/// </summary>
			private bool NotSelectable(int index) { return buttons[index]==null || !buttons[index].Selectable; }
		}
		#endregion

		#region Panel Class
		/// <summary>
		/// A GUI element with its own render target that shows a menu's info: either a top texture
		/// with text below it, or, in PanelCustom, a callback. It is linked to its menu through
		/// MenuInstances[IDscreen].Panel; IDscreen -1 makes it free-standing.
		/// </summary>
		public class Panel : GUI
		{
			/// <summary>
			/// Placement passed to Item in BuildVertices; PreLoad changes these statics between
			/// panel constructions to place groups of panels differently.
			/// </summary>
			public static float RatioY=0.50f;
			public static float RatioX=1.00f;
		
			/// <summary>
			/// Every panel built, in construction order.
			/// </summary>
			public static List<Panel> Instances=new List<Panel>();
			
			private readonly int IDscreen;
			private readonly Texture2D topTexture;
			private string bottomText;
			/// <summary>
			/// Optional rectangles that receive the framed background; null means one background
			/// covering the whole target.
			/// </summary>
			private readonly List<Rectangle> backgrounds;

			/// <summary>
			/// Height is derived with ComputeTotalHeight so the target fits the scaled top texture
			/// plus the text.
			/// </summary>
			public Panel(int IDscreen, int sizeX, Texture2D topTexture, string bottomText) : this(IDscreen, sizeX,
				ComputeTotalHeight(sizeX, topTexture, bottomText), topTexture, bottomText, null)
			{
			}
			
			/// <summary>
			/// Creates a sizeX by sizeY render target; IDscreen must already exist in MenuInstances
			/// unless it is negative.
			/// </summary>
			protected Panel(int IDscreen, int sizeX,int sizeY, Texture2D topTexture, string bottomText,List<Rectangle> backgrounds)
				: base(Drawing3D_V2.NewRenderTarget(sizeX,sizeY),"GUImenus",0.1f,true)
			{
				this.IDscreen = IDscreen;
				this.topTexture = topTexture;
				this.bottomText = bottomText;
				this.backgrounds = backgrounds;
				if(IDscreen>=0) MenuInstances[IDscreen].Panel = this;
			   
				Instances.Add(this);
			}

			/// <summary>
			/// Redraws the panel's target. It skips the controls panel until flagged, the
			/// game-settings panel unless those menus are showing, and the session list unless it
			/// is current. Exceptions from drawing are swallowed so the batch is still ended.
			/// </summary>
			public void Render()
			{
				if(IDscreen==IDcontrols && !PanelControlsReadyToRender) return;
                if(IsSpecialCaseGameSettings && !IsChoosingGameSettings) return;  //Render only for NetSettings
                if(IDscreen==IDchooseSession && currentMenuIndex!=IDchooseSession) return;
				
				// Texture is the target created in the constructor.
				RenderTarget2D rt = Texture as RenderTarget2D;
				MaximinusGame.Draw2D.Device.SetRenderTarget(rt);
				// Cleared to transparent so areas outside the backgrounds show nothing.
				MaximinusGame.Draw2D.Device.Clear(Color.Transparent);
				SB.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);

				try{
					if (backgrounds == null)
					{
						DrawThisBackground(new Rectangle(0, 0, Texture.Width, Texture.Height));
					}
					else
					{
						foreach (Rectangle backgroundDestRect in backgrounds)
						{
							DrawThisBackground(backgroundDestRect);
						}
					}
					RenderActualInformation(rt);
				}
				catch (Exception)
				{
				}
				
				SB.End();
			}
			
			/// <summary>
			/// Draws Background into a rectangle in three strips: the top and bottom 2 source rows
			/// at their own height and the rest stretched between, so the 2-pixel edges keep their
			/// thickness at any size.
			/// </summary>
			private void DrawThisBackground(Rectangle backgroundDestRect)
			{
				SB.Draw(Background, new Rectangle(backgroundDestRect.X, backgroundDestRect.Y, backgroundDestRect.Width, 2),
					new Rectangle(0, 0, Background.Width, 2), Color.White);
				SB.Draw(Background,
					new Rectangle(backgroundDestRect.X, backgroundDestRect.Y + 2, backgroundDestRect.Width,
						backgroundDestRect.Height - 4), new Rectangle(0, 2, Background.Width, Background.Height - 4),
					Color.White);
				SB.Draw(Background,
					new Rectangle(backgroundDestRect.X, backgroundDestRect.Y + backgroundDestRect.Height - 2,
						backgroundDestRect.Width, 2),
					new Rectangle(0, Background.Height - 2, Background.Width, 2), Color.White);
			}

            /// <summary>
            /// Height of topTexture scaled to sizeX with its aspect kept, plus the measured height
            /// of bottomText; with sizeX 400 and an 800x200 texture the image part is 100.
            /// </summary>
            private static int ComputeTotalHeight(int sizeX, Texture2D topTexture, string bottomText)
			{
                return (int)(sizeX * topTexture.Height / topTexture.Width + MaximinusGame.Draw2D.Font.MeasureString(bottomText).Y);
			}
			
			public virtual void RenderActualInformation(RenderTarget2D RenderTarget)
			{
				// Pixel heights of the scaled image and of the text block beneath it.
				int TopTexturePixelY = RenderTarget.Width * topTexture.Height / topTexture.Width;
				int BottomTextPixelY = (int) MaximinusGame.Draw2D.Font.MeasureString(bottomText).Y;

				SB.Draw(topTexture, new Rectangle(0, 0, RenderTarget.Width, TopTexturePixelY), Color.White); //background

                if (IDscreen == IDcontrols)
                {
                    // Stick labels swap when movement is on the right stick.
                    string leftLabel = Movement.MoveWithRightThumbStick ? "LOOK" : "MOVE";
                    string rightLabel = Movement.MoveWithRightThumbStick ? "MOVE" : "LOOK";
                    int currentSizeX=Texture.Width;
                    int currentSizeY=Texture.Height;
                    // currentSizeX equals Texture.Width, so the scale factors cancel and these
                    // numbers are the label spots in the panel's own pixels; the controls panel is
                    // as wide as its texture.
                    DrawStringOutlined(leftLabel, MaximinusGame.Draw2D.FontTitle, new Vector2(currentSizeX * 157 / Texture.Width, currentSizeY * 178 / Texture.Height), Color.White, 1.0f, 0);
                    DrawStringOutlined(rightLabel, MaximinusGame.Draw2D.FontTitle, new Vector2(currentSizeX * 586 / Texture.Width, currentSizeY * 269 / Texture.Height), Color.White,1.0f, 0);
                    DrawStringOutlined("FIRE", MaximinusGame.Draw2D.FontTitle, new Vector2(currentSizeX * 555 / Texture.Width, currentSizeY * 386 / Texture.Height), Color.White,1.0f, 0);
                    DrawStringOutlined("CHANGE\nWEAPONS", MaximinusGame.Draw2D.Font, new Vector2(currentSizeX * 359 / Texture.Width, currentSizeY * 386 / Texture.Height), Color.White, 1.0f, 0);
                    DrawStringOutlined("SNIPER\n ZOOM", MaximinusGame.Draw2D.Font, new Vector2(currentSizeX * 161 / Texture.Width, currentSizeY * 386 / Texture.Height), Color.White,1.0f, 0);
                    DrawStringOutlined("SCORES", MaximinusGame.Draw2D.Font, new Vector2(currentSizeX * 628 / Texture.Width, currentSizeY * 613 / Texture.Height), Color.White, 1.0f, 0);
                }
                
				// Text is centred horizontally and vertically in the strip right below the image.
				DrawStringOutlined(bottomText, MaximinusGame.Draw2D.Font,
					new Vector2(RenderTarget.Width / 2, TopTexturePixelY + BottomTextPixelY / 2), Color.White, 1,2);

				// Except for the splash texture and the controls panel, the image is disposed and
				// the text dropped after the first draw, so such panels must not be rendered
				// again.
				if (topTexture != MaximinusGame.splashTex && IDscreen!=IDcontrols)
				{
					topTexture.Dispose();
					bottomText = null;
				}
			}

			/// <summary>
			/// Game-settings panel, which Render only redraws while those menus are showing.
			/// </summary>
			private bool IsSpecialCaseGameSettings => IDscreen == IDmultiChooseGameSettings;

			/// <summary>
			/// Sets visibility each frame: by default the panel is shown with its menu, and some
			/// panels are then gated on their content being up to date.
			/// </summary>
			public override void Update()
			{
				// Free-standing panels use their own rule: scores follow NetScores, and the update
				// notice appears on the main menu when a newer version was reported.
				if (this==MenusBlock.PanelScores)
				{
					Enabled = NetScores.Enabled;
				} else if (this==MenusBlock.PanelNewVersionAvailable)
				{
					Enabled=MenusBlock.Menus.Enabled && currentMenuIndex==IDmain && NetCallbacks.NewerVersionFoundInOtherSessions;
				}
				else
				{
					Enabled = Menus.Enabled;
					Enabled &= IDscreen == currentMenuIndex;
					// The main menu's title panel also shows on the PRESS A screen.
					if (Menus.Enabled && IDscreen==IDmain && currentMenuIndex==IDpressA) Enabled=true;
				}
				
				if (IsSpecialCaseGameSettings)
				{
					Enabled &= RenderCallbacks.GameSettings.IsPanelGameSettingsUpToDate;
				}
				else if (IDscreen==IDchooseSession)
				{
					Enabled &= ScreenChoice.ChooseSession.UpToDate;
				}
				else if(IDscreen==IDmultiplayer)
				{
					// The multiplayer panel shows its wait message only while a request is
					// running.
					Enabled &= !Networking.Utils.CanCallNewRequest;
				}
				else if (IDscreen==IDchooseBotMode) {
					Enabled &= RenderCallbacks.ChooseBotMode.UpToDate;
				} else if (IDscreen==IDwatchingPostGameResults)
				{
					// The post-game wait notice is for clients only.
					Enabled &= (Player.LocalPlayer.NetPlayer.NetGamer!=null && !Player.LocalPlayer.NetPlayer.NetGamer.IsHost);
				}
				
				base.Update();
			}

			/// <summary>
			/// A single quad placed at RatioX/RatioY, with a UV scale of the target's size over
			/// Background's size, enlarged by 10%.
			/// </summary>
			public override List<Vertex> BuildVertices()
			{
				List<Vertex> vertices=new List<Vertex>();

				Vector3 uvScale=new Vector3(1.0f*Texture.Width/Background.Width*1.1f,1.0f*Texture.Height/Background.Height*1.1f,1);
				new Item(vertices,0,Vector2.Zero,Vector2.One,RatioX,RatioY,Vector3.Zero,uvScale);

				return vertices;
			}
		}
		#endregion
		
		#region Panel Class with custom render callback
		/// <summary>
		/// Panel whose content is drawn by a delegate instead of a top texture and text; the
		/// delegate draws through SB while the panel's target is bound.
		/// </summary>
		public class PanelCustom : Panel
		{
			private readonly RenderCB renderCB;

			public delegate void RenderCB();
			
			public PanelCustom(int IDscreen, int sizeX,int sizeY, RenderCB renderCB) : base(IDscreen,
				sizeX, sizeY, null, null, null)
			{
				this.renderCB = renderCB;
				// The level-choice panel's target becomes LevelThumbsSource, which
				// GameSettings.DrawCurrentInfo samples for the level thumbnail.
				if (IDscreen == IDchooseLevel) LevelThumbsSource = Texture;
			}
			
			public PanelCustom(int IDscreen, int sizeX,int sizeY, RenderCB renderCB, List<Rectangle> backgrounds) : base(IDscreen,
				sizeX, sizeY, null, null, backgrounds)
			{
				this.renderCB = renderCB;
				if (IDscreen == IDchooseLevel) LevelThumbsSource = Texture;
			}

			/// <summary>
			/// Replaces the base drawing entirely, so nothing is disposed and PreRender can redraw
			/// the panel whenever its content is stale.
			/// </summary>
			public override void RenderActualInformation(RenderTarget2D RenderTarget)
			{
				renderCB();
			}
		}
		#endregion
		
		#region RenderCallbacks
		/// <summary>
		/// Draw callbacks for PanelCustom; each draws centred, outlined text at fractions of
		/// MaximinusGame.ViewportSize.
		/// </summary>
		public class RenderCallbacks
		{
			public static void RenderErrorPurchase()
			{
				DrawStringOutlined("   YOUR ACCOUNT\ncan not purchase", MaximinusGame.Draw2D.Font,MaximinusGame.ViewportSize*new Vector2(0.5f,0.33f), Color.Red,1.0f,2);
				RenderMessage("ANOTHER ACCOUNT");
			}
			/// <summary>
			/// Shared second message, placed two thirds down.
			/// </summary>
			private static void RenderMessage(string secondLine)
			{
				DrawStringOutlined("   SIGN IN WITH\n"+secondLine, MaximinusGame.Draw2D.Font,MaximinusGame.ViewportSize*new Vector2(0.5f,0.66f), Color.White,1.0f,2);
			}

			public static void RenderErrorLive()
			{
				DrawStringOutlined("  YOUR ACCOUNT\nIS NOT ALLOWED\n      ONLINE", MaximinusGame.Draw2D.Font, MaximinusGame.ViewportSize*new Vector2(0.5f,0.33f), Color.Red,1.0f,2);
				RenderMessage("A GOLD ACCOUNT");
			}
			
			public static void RenderErrorTrial()
			{
				DrawStringOutlined(
					"  MULTIPLAYER &  \n\n  PAINT SHOP ARE \n\nNOT AVAILABLE IN\n\nTHE TRIAL VERSION",
					MaximinusGame.Draw2D.Font, MaximinusGame.ViewportSize*new Vector2(0.5f,0.5f), Color.Red,1.0f,2);
			}
			
			public static void RenderErrorLevel()
			{
			    DrawStringOutlined(
			        " THIS LEVEL IS\nNOT AVAILABLE\n IN THE TRIAL\n    VERSION",
			        MaximinusGame.Draw2D.Font, MaximinusGame.ViewportSize*new Vector2(0.5f,0.5f), Color.Red,1.0f,2);
			}
			
			public static void RenderMultiLoading()
			{
			    DrawStringOutlined(
			        "     LOADING    \n         ...    \n\n   PRESS BACK   \n\n    TO CANCEL   ",
			        MaximinusGame.Draw2D.Font, MaximinusGame.ViewportSize*new Vector2(0.5f,0.5f), Color.Red,1.0f,2);
			}

			public static void RenderWaitForCurrentRequestToFinish()
			{
				DrawStringOutlined("  ONE MOMENT  \n\n     PLEASE   \n", MaximinusGame.Draw2D.Font, MaximinusGame.ViewportSize/2,
					Color.Red, 1.0f, 2);
			}
			
			public static void RenderWaitForHostNewGame()
			{
				DrawStringOutlined("WAIT FOR HOST TO START A NEW GAME", MaximinusGame.Draw2D.Font, MaximinusGame.ViewportSize/2,
					Color.Red, 1.0f, 2);
			}

			public static void RenderNewVersionAvailable()
			{
				DrawStringOutlined("NEW VERSION AVAILABLE\nDOWNLOAD THE UPDATE", MaximinusGame.Draw2D.Font, MaximinusGame.ViewportSize/2,
					Color.Red, 1.0f, 2);   
			}
			
			#region GameSettings
			/// <summary>
			/// Game-settings panel content, and the bookkeeping that tells when it needs redrawing.
			/// </summary>
			public class GameSettings
			{
				/// <summary>
				/// Index 1 into durationMinutes, i.e. 4 minutes.
				/// </summary>
				public const int DefaultDurationIndex=1;
				
				/// <summary>
				/// Minutes per duration choice; the duration menu captions are built from this
				/// array and NetGame.DurationIndex indexes it.
				/// </summary>
				public static readonly int[] durationMinutes=new[] {3, 4, 5};

				/// <summary>
				/// Public and only set to true here; clearing it forces a redraw.
				/// </summary>
				public static bool PanelGameSettingsDrawnPlayersUpToDate = false;
			
				/// <summary>
				/// Level and duration last drawn; -1 before the first draw, so the panel starts out
				/// of date.
				/// </summary>
				private static int PanelGameSettingsDrawnValueLevel=-1;
				private static int PanelGameSettingsDrawnValueDuration=-1;

				/// <summary>
				/// Up to date when no session is running (nothing to redraw), or when the drawn
				/// players, level and duration match NetGame.
				/// </summary>
				public static bool IsPanelGameSettingsUpToDate
				{
					get
					{
						if (!Networking.Utils.SessionOK) return true;
						return PanelGameSettingsDrawnPlayersUpToDate && PanelGameSettingsDrawnValueLevel == NetGame.Level &&
						       PanelGameSettingsDrawnValueDuration == NetGame.DurationIndex;
					}
				}
				
				/// <summary>
				/// Records the values it is about to draw first, so IsPanelGameSettingsUpToDate
				/// turns true as soon as this runs.
				/// </summary>
				public static void DrawCurrentInfo()
				{
					PanelGameSettingsDrawnPlayersUpToDate = true;
					PanelGameSettingsDrawnValueLevel = NetGame.Level;
					PanelGameSettingsDrawnValueDuration = NetGame.DurationIndex;

					#region Positions
					// Three x anchors at 1/4, 1/2 and 5/8 of the viewport width, for labels, the
					// centred status line and values; with width 800 these are 200, 400 and 500.
					Vector3 SizesX=MaximinusGame.ViewportSize.X*new Vector3(0.25f,0.50f,5.0f/8.0f);
					float SizeY=MaximinusGame.ViewportSize.Y;
					Vector2 CenterY=new Vector2(36,144);
					#endregion
					
					DrawStringOutlined(Networking.Utils.IsHost?"YOU ARE THE HOST":"     WAIT FOR HOST TO\nCHOOSE GAME SETTINGS",MaximinusGame.Draw2D.Font,new Vector2(SizesX.Y,CenterY.X),Color.Red,1,2);
					
					DrawStringOutlined("LEVEL    ",MaximinusGame.Draw2D.Font,new Vector2(SizesX.X,CenterY.Y),Color.White,1,2);
					// Thumbnail cut from LevelThumbsSource with the rectangle for the drawn level,
					// drawn centred on the value anchor.
					SB.Draw(LevelThumbsSource,new Vector2(SizesX.Z,CenterY.Y),
						ScreenChoice.ChooseLevel.ThumbSourceRects[PanelGameSettingsDrawnValueLevel],
						Color.White,0,
						new Vector2(ScreenChoice.ChooseLevel.ThumbSourceRects[PanelGameSettingsDrawnValueLevel].Width/2,
							ScreenChoice.ChooseLevel.ThumbSourceRects[PanelGameSettingsDrawnValueLevel].Height/2),1,SpriteEffects.None,0);
					
					DrawStringOutlined("DURATION",MaximinusGame.Draw2D.Font,new Vector2(SizesX.X,CenterY.Y+108),Color.White,1,2);
					// The duration index picks the minutes, e.g. 1 gives 4 MINUTES.
					DrawStringOutlined(durationMinutes[PanelGameSettingsDrawnValueDuration]+" MINUTES",MaximinusGame.Draw2D.Font,new Vector2(SizesX.Z,CenterY.Y+108),Color.White,1,2);
					
					// Player rows start at 303, inside the second background rectangle at 298 set
					// in PreLoad, and stack by each row's height.
					int startY = 303;
					foreach (Player player in Player.Instances)
					{
						Rectangle currentRect = Rectangle.Empty;
						if (player.NetPlayer.IsInSession)
						{
							try
							{
								currentRect = player.NetPlayer.SourceRect;
							}
							catch (Exception exception)
							{
								// If the row rectangle cannot be read it stays empty, drawing
								// nothing and not advancing startY.
								BreakDebugger(exception);
							}
							SB.Draw(NetPlayerList.Render,
								new Rectangle(20, startY, currentRect.Width, currentRect.Height),
								new Rectangle(currentRect.X, currentRect.Y, currentRect.Width, currentRect.Height), Color.White);
							startY += currentRect.Height;
						}
					}
				}
			}
			#endregion
		
			#region Choose Bots Mode
			/// <summary>
			/// Explanation panel for the training-mode choice, redrawn when the highlighted button
			/// changes.
			/// </summary>
			public class ChooseBotMode
			{
				public static bool UpToDate=false;
				/// <summary>
				/// Button ID of the highlighted mode, written by Menu.Update.
				/// </summary>
				public static int Selection=-1; //Not valid for init
				
				private static readonly string TitleFFA = "NORMAL MODE";
				private static readonly string LabelFFA = "EVERYONE FOR\n THEMSELVES\n\n\n\n\n";
				
				private static readonly string TitleLoneWolf = "LONE WOLF MODE";
				private static readonly string LabelLoneWolf1 = "! WARNING !";
				private static readonly string LabelLoneWolf2 = "YOU AGAINST\nALL THE BOTS\n\nYOU WILL BE\nCHALLENGED";
				
				public static void RenderExplanations()
				{
					// Anything other than the free-for-all button shows the lone-wolf texts,
					// including the initial -1.
					bool isFFA=Selection == MenusBlock.BUTTONbotModeFreeForAll;
					DrawStringOutlined(isFFA?TitleFFA:TitleLoneWolf, MaximinusGame.Draw2D.Font,MaximinusGame.ViewportSize*new Vector2(0.5f,0.25f), Color.Red,1.0f,2);
					DrawStringOutlined(isFFA?LabelFFA:LabelLoneWolf2, MaximinusGame.Draw2D.Font,MaximinusGame.ViewportSize*new Vector2(0.5f,0.75f), Color.White,1.0f,2);
					if(!isFFA) DrawStringOutlined(LabelLoneWolf1, MaximinusGame.Draw2D.Font,MaximinusGame.ViewportSize*new Vector2(0.5f,0.43f), Color.Gold,1.0f,2);
					// Marks the panel current so Panel.Update shows it and PreRender stops
					// redrawing it.
					UpToDate = true;
				}
			}
			#endregion
		}
		#endregion

		#region Button
		/// <summary>
		/// A menu entry: a unique ID from a shared counter, a caption drawn once into the atlas,
		/// the atlas UVs found there, and a Selectable flag that Menu.Update may change each frame.
		/// </summary>
		public class Button
		{
			public readonly int ID;
			private string name;
			public Vector2 uvStart;
			public Vector2 uvEnd;
			
			#region Selectable Buttons
			/// <summary>
			/// Labels start false and ordinary buttons true; special buttons are recomputed by
			/// Menu.Update.
			/// </summary>
			public bool Selectable;

			/// <summary>
			/// Separators are plain null entries: they take a row in the layout but have no ID,
			/// cell or quad.
			/// </summary>
			public static readonly Button Separator=null;
			#endregion

			#region GenerateID
			/// <summary>
			/// Shared by Button and Cursor, so IDs run 0, 1, 2, ... in creation order across all
			/// menus, labels included; TriggerAction's duration index relies on the three duration
			/// buttons being consecutive.
			/// </summary>
			private static int IndexCount;
			#endregion

			#region Label
			/// <summary>
			/// A non-selectable button whose ID is discarded; it still takes an ID and an atlas
			/// cell.
			/// </summary>
			public static Button Label(string name)
			{
				return new Button(name, out _, false);
			}
			#endregion
			
			#region Constructors
			public Button(string name,out int buttonID) : this(name, out buttonID, true){}
			
			private Button(string name,out int buttonID,bool selectable)
			{
				buttonID = IndexCount++;
				ID = buttonID;
				this.name = name;
				Selectable = selectable;
			}
			#endregion
			
			public void Render(int lines,int cellToRender)
			{
				#region ComputeUV
				int line=cellToRender/CellPerLine;
				int row=cellToRender%CellPerLine;
				
				uvStart=new Vector2(1.0f*row/CellPerLine, 1.0f * line / lines);
				uvEnd=new Vector2(1.0f*(row+1)/CellPerLine, 1.0f * (line+1) / lines);
				#endregion

				Vector2 textDims = MaximinusGame.Draw2D.Font.MeasureString(name);

				// Selectable buttons, and captions wider than 3/5 of a cell, use Font; short
				// labels use FontTitle, nudged 2 pixels up.
				bool selectedOrFat = Selectable || textDims.X > Background.Width * 3 / 5;
				SpriteFont font = selectedOrFat ? MaximinusGame.Draw2D.Font : MaximinusGame.Draw2D.FontTitle;
				// Cell origin in atlas pixels.
				Vector2 startPos=new Vector2(row*Background.Width,line*Background.Height);

				#region DrawButtonBackground
				Vector2 centerText = startPos + new Vector2(Background.Width / 2, Background.Height / 2);
				SB.Draw(Background, startPos, Color.White);
				#endregion
				
				// Labels are drawn red, buttons white.
				DrawStringOutlined(name, font, centerText - Vector2.UnitY * (selectedOrFat?0:2), Selectable ? Color.White : Color.Red, 1, 2); //Button text

				RenderMoreCustom(startPos);

				// The caption is dropped after drawing, so the atlas pass is a one-time step for
				// each button.
				name = null;
			}
			
			/// <summary>
			/// Hook for subclasses to add to the cell; Cursor draws its frame here.
			/// </summary>
			protected virtual void RenderMoreCustom(Vector2 startPos) {}
		}
		#endregion
		
		#region Cursor
		/// <summary>
		/// Atlas cell for a cursor: an empty selectable button whose cell gets a frame, with the
		/// quad's world size kept for BuildVertices.
		/// </summary>
		public class Cursor : Button
		{
			public readonly float WidthWorldSpace;
			public readonly float HeightWorldSpace;
			private readonly bool FullTransparent;

			public Cursor(out int buttonID, float widthWorldSpace, float heightWorldSpace, bool fullTransparent): base("",out buttonID)
			{
				WidthWorldSpace = widthWorldSpace;
				HeightWorldSpace = heightWorldSpace;
				FullTransparent = fullTransparent;
			}
			
			protected override void RenderMoreCustom(Vector2 startPos)
			{
				Rectangle _rectBackground = new Rectangle((int) startPos.X+1, (int) startPos.Y, Background.Width-2, Background.Height);
				
				// Side-bar thickness in pixels is inversely proportional to the world width: the
				// garage cursor's width 1 gives 66 pixels.
				int cornerWidthBorder = (int) (66.6664f/WidthWorldSpace);
				SB.Draw(MaximinusGame.Draw2D.BlankTex, new Rectangle(_rectBackground.X, _rectBackground.Y,cornerWidthBorder,_rectBackground.Height), Color.White);
				SB.Draw(MaximinusGame.Draw2D.BlankTex, new Rectangle(_rectBackground.X+_rectBackground.Width-cornerWidthBorder, _rectBackground.Y, cornerWidthBorder, _rectBackground.Height), Color.White);
				
				SB.Draw(MaximinusGame.Draw2D.BlankTex, new Rectangle(_rectBackground.X, _rectBackground.Y,_rectBackground.Width,2), Color.White);
				SB.Draw(MaximinusGame.Draw2D.BlankTex, new Rectangle(_rectBackground.X, _rectBackground.Y + _rectBackground.Height-2, _rectBackground.Width, 2), Color.White);

				// For fully transparent cursors the inner area is overwritten: with
				// BlendState.Opaque, drawing Color.Transparent replaces the pixels instead of
				// blending, leaving a see-through hole; the batch is then restarted with
				// AlphaBlend as the callers expect.
				if (FullTransparent)
				{
					SB.End();
					SB.Begin(SpriteSortMode.Immediate, BlendState.Opaque);
					SB.Draw(MaximinusGame.Draw2D.BlankTex,new Rectangle(_rectBackground.X+cornerWidthBorder,_rectBackground.Y+2,_rectBackground.Width-2*cornerWidthBorder, _rectBackground.Height-4), Color.Transparent);
					SB.End();
					SB.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
				}
			}
		}
		#endregion

		//Buttons class for scroll and cursors
		private const int PanelScoresWidth = 750;
        
        //Other class fields
        private static int currentMenuIndex = 0;

        /// <summary>
        /// Frame number when the bot game-over screen began; Menu.Update waits 150 frames from it.
        /// </summary>
        public static int FirstFrameInPostBotGame = -1;

		#region Class Methods
		/// <summary>
		/// Trial restriction by level index: 0, 1, 2 and 4 are playable, 3 and anything above 4 are
		/// not.
		/// </summary>
		private static bool LevelIsRestricted(int levelIndex)
		{
			return levelIndex > 2 && levelIndex != 4;
		}

		public static bool IsGarage { get { return currentMenuIndex == IDgarage; } }
		public static bool IsWatchingBotResults
		{
			get { return Menus.Enabled && currentMenuIndex==IDbotGameOver; }
		}
		
		/// <summary>
		/// Unlike IsWatchingBotResults, it stays true while LoadScreen is enabled and the current
		/// menu index is still the game-over menu.
		/// </summary>
		public static bool WasWatchingBotResults
		{
			get { return currentMenuIndex==IDbotGameOver && (Menus.Enabled || LoadScreen.Enabled); }
		}
		
		public static bool IsLoadingMultiplayer
		{
			get { return Menus.Enabled && currentMenuIndex==IDmultiLoading; }
		}
		
		public static bool IsErrorMultiplayer
		{
			get { return Menus.Enabled && currentMenuIndex==IDmultiError; }
		}

		/// <summary>
		/// Includes the level, duration and quit-session menus opened from game settings;
		/// Panel.Render uses it to allow redrawing the settings panel.
		/// </summary>
		public static bool IsChoosingGameSettings
		{
			get { return Menus.Enabled && (currentMenuIndex==IDmultiChooseGameSettings || currentMenuIndex==IDchooseGameDuration || currentMenuIndex==IDchooseLevel || currentMenuIndex==IDconfirmQuitSession); }
		}
		
		public static bool IsWatchingPostGameResults
		{
			get { return Menus.Enabled && (currentMenuIndex==IDwatchingPostGameResults || currentMenuIndex==IDconfirmQuitSession); }
		}

		/// <summary>
		/// Outlined text, centred on pos by default.
		/// </summary>
		public static void DrawStringOutlined(string text, SpriteFont font, Vector2 pos, Color color, float scale,
			int outlineWidth)
		{
			DrawStringOutlined(text, font, pos, color, scale, outlineWidth, true);
		}

		/// <summary>
		/// Draws black copies at every offset in a square of outlineWidth around pos, then the text
		/// in color on top; width 2 means 25 black draws plus one. Centring subtracts half the
		/// scaled measured size.
		/// </summary>
		public static void DrawStringOutlined(string text, SpriteFont font, Vector2 pos, Color color, float scale,
			int outlineWidth,bool isCentered)
		{
			if (isCentered) pos -= font.MeasureString(text) / 2.0f * scale;
			for (int x = -outlineWidth; x <= outlineWidth; x++)
			{
				for (int y = -outlineWidth; y <= outlineWidth; y++)
				{
					SB.DrawString(font, text, pos + new Vector2(x, y), Color.Black, 0, Vector2.Zero, scale,
						SpriteEffects.None, 0);
				}
			}

			SB.DrawString(font, text, pos, color, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
		}

		/// <summary>
		/// StringBuilder variant with the default font and separate horizontal and vertical
		/// centring.
		/// </summary>
		public static void DrawStringOutlined(StringBuilder strBuilder, Vector2 pos, Color color, float scale,
			int outlineWidth, bool isCenteredX,bool isCenteredY)
		{
			Vector2 origin = (isCenteredX||isCenteredY) ? MaximinusGame.Draw2D.Font.MeasureString(strBuilder) / 2 * scale : Vector2.Zero;
			if (isCenteredX) pos.X -= origin.X;
			if (isCenteredY) pos.Y -= origin.Y;

			for (int x = -outlineWidth; x <= outlineWidth; x++)
			{
				for (int y = -outlineWidth; y <= outlineWidth; y++)
				{
					SB.DrawString(MaximinusGame.Draw2D.Font, strBuilder, pos + new Vector2(x, y), Color.Black, 0, Vector2.Zero,
						scale, SpriteEffects.None, 0);
				}
			}

			SB.DrawString(MaximinusGame.Draw2D.Font, strBuilder, pos, color, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
		}

		/// <summary>
		/// Set after PreRender's first pass has built the atlas and the panels.
		/// </summary>
		public static bool HasBeenPreRendered = false;
        /// <summary>
        /// Set at the end of PreLoad; PreRender runs its atlas pass once while it is true and then
        /// clears it.
        /// </summary>
        public static bool ReadyToPreRender = false;

        /// <summary>
        /// Request for PreRender to redraw the controls panel; cleared only after a successful
        /// render.
        /// </summary>
        public static bool PanelControlsReadyToRender=false;

		/// <summary>
		/// Builds every menu, button and panel, and must run before PreRender's first pass. Order
		/// matters: menu IDs come from creation order, button IDs from the shared counter, and each
		/// panel needs its menu to exist already.
		/// </summary>
		public static void PreLoad()
		{
            // Starts the shader's IndexCursorGUI at -1; ChangeMenu sets it to BUTTONcolorCursor
            // when the paint shop opens.
            Draws.Effect.Parameters["IndexCursorGUI"].SetValue(-1); 
			SB = new SpriteBatch(MaximinusGame.Draw2D.Device);
			SB.Name = "PRE_RENDER";
			// Cell background; its size sets the atlas cell size, so it must be loaded before any
			// Button.Render or panel background.
			Background = MaximinusGame.ContentManager.Load<Texture2D>("UI/gunBG");

			#region Initializing Menus (Are added to instances) (Bricolage in pause)
			//main
			new Menu(out IDpressA, -1,
                new List<Button>
                {
                    Button.Separator,
                    Button.Separator,
                    Button.Separator,
                    Button.Separator,
                    Button.Label("PRESS A")
                }
			);
			// Main menu entries; the leading separators leave empty rows above them.
			List<Button> buttonsMain=new List<Button>
			{
				Button.Separator,
				Button.Separator,
				new Button("ONLINE DEATHMATCH", out BUTTONmainDeathMatch),
				new Button("OFFLINE TRAINING", out BUTTONmainTraining),
				new Button("FREE-ROAM", out BUTTONmainFreeRoam),
				new Button("PURCHASE", out BUTTONmainPurchase),
				new Button("PAINT SHOP", out BUTTONmainGarage),
				new Button("CONTROLS", out BUTTONmainControls),
				new Button("CREDITS", out BUTTONmainCredits),
				new Button("QUIT", out BUTTONmainQuit)
			};
			// In the trial, an empty row is inserted right after PURCHASE, and the loop stops at
			// the first match.
			if (Trial.IsTrial)
				for (int i = 0; i < buttonsMain.Count; i++)
                {
                    Button button=buttonsMain[i];
					if (button!=null && (button.ID == BUTTONmainPurchase))
					{
						buttonsMain.Insert(i+1,Button.Separator);
						break;
					}
				}

			// Built after its list is final, so the constructor's default selection sees the
			// inserted row.
			new Menu(out IDmain, IDpressA, buttonsMain);
			//Confirm Quit
			new Menu(out IDconfirmQuit, IDmain,
				new List<Button>
				{
					Button.Label("REALLY QUIT ?"),
					Button.Separator,
					new Button("YES", out BUTTONconfirmQuit),
					new Button("NO", out BUTTONcancelQuit)
				}
			);
			
			//pause
			new Menu(out IDpause, -1,
				new List<Button>
				{
					Button.Separator,
					Button.Separator,
					Button.Label("PAUSED"),
					Button.Separator,
					new Button("RESUME", out BUTTONpauseResume),
					new Button("CONTROLS", out BUTTONpauseControls),
					new Button("MAIN MENU", out BUTTONpauseMainMenu),
					Button.Separator,
					new Button("RESTART GAME", out BUTTONpauseHostRestartGame),
					new Button("NEW GAME", out BUTTONpauseHostNewGame),
					new Button("DEBUG", out BUTTONpauseDebug)
				});
			
			//debug
			new Menu(out IDdebug, IDpause,
				new List<Button>
				{
					Button.Label("DEBUG")
				});
			
			//Confirm Quit To Main Menu
			new Menu(out IDconfirmQuitToMainMenu, IDpause,
				new List<Button>
				{
					Button.Label("QUIT TO MAIN MENU ?"),
					Button.Separator,
					new Button("YES", out BUTTONconfirmQuitToMainMenu),
					new Button("NO", out BUTTONcancelQuitToMainMenu)
				});
			
			//Credits
			new Menu(out IDcredits, IDmain,
				new List<Button>
				{
					Button.Label("CREDITS"),
					Button.Separator,
					Button.Separator,
					Button.Separator
				}
			);

			//Controls
			new Menu(out IDcontrols, IDmain,
				new List<Button>
				{
					Button.Label("CONTROLS"),
					Button.Separator,
					Button.Separator,
					Button.Separator
				}
			);
			
			//color choice Garage
			new Menu(out IDgarage, IDmain,
				new List<Button>
				{
					Button.Label("PAINT SHOP"),
					Button.Separator,
					Button.Separator,
					Button.Separator,
					Button.Separator
				}
			);

			// Level, bot count and bot mode form a chain through their back indexes: bot mode
			// returns to bot count, which returns to level choice.
			new Menu(out IDchooseLevel, IDmain,
				new List<Button>
				{
					Button.Label("CHOOSE LEVEL"),
					Button.Separator,
					Button.Separator,
					Button.Separator
				}
			);

			new Menu(out IDchooseBotCount, IDchooseLevel,
				new List<Button>{
					Button.Label("HOW MANY BOTS?"),
                    Button.Separator,
                    Button.Separator,
                    Button.Separator
				});

			new Menu(out IDchooseBotMode, IDchooseBotCount,
				new List<Button>{
					Button.Label("TRAINING MODE"),
                    Button.Separator,
					new Button("FREE FOR ALL", out BUTTONbotModeFreeForAll),
					new Button("SUPER HARDCORE", out BUTTONbotModeLoneWolf),
				});
			
			// Game-over has no parent, so B or Back does nothing there.
			new Menu(out IDbotGameOver, -1,
				new List<Button>{
					Button.Label("GAME OVER"),
					Button.Separator,
					new Button("RESTART GAME", out BUTTONbotGameOverRestart),
					new Button("MAIN MENU", out BUTTONbotGameOverMainMenu)
				});

			//multi
			new Menu(out IDmultiplayer, IDmain,
				new List<Button>
				{
					Button.Label("LIVE !"),
					new Button("FIND GAME", out BUTTONmultiFindLive),
					new Button("CREATE GAME", out BUTTONmultiCreateLive),
					Button.Separator,
					Button.Label("SYSTEM LINK"),
					new Button("FIND GAME", out BUTTONmultiFindSystemLink),
					new Button("CREATE GAME", out BUTTONmultiCreateSystemLink),
					Button.Separator,
					new Button("BACK", out BUTTONcancelMulti)
				}
			);
			
			new Menu(out IDerrorLiveNotAllowed, IDmultiplayer,
				new List<Button>
				{
					Button.Label("ERROR"),
					Button.Separator,
					new Button("SIGN IN", out BUTTONerrorLiveSignIn),
					new Button("BACK", out BUTTONcancelErrorLive)
				}
			);
			
			new Menu(out IDerrorPurchase, IDmain,
				new List<Button>
				{
					Button.Label("ERROR"),
					Button.Separator,
					new Button("SIGN IN", out BUTTONerrorPurchaseSignIn),
					new Button("BACK", out BUTTONcancelErrorPurchase)
				}
			);
			
			new Menu(out IDerrorTrial, IDmain,
				new List<Button>
				{
					Button.Label("TRIAL"),
					Button.Separator,
					new Button("PURCHASE", out BUTTONerrorTrialPurchase),
					new Button("BACK", out BUTTONcancelErrorTrial)
				}
			);
			
			new Menu(out IDerrorTrialLevel, IDchooseLevel,
				new List<Button>
				{
					Button.Label("TRIAL"),
					Button.Separator,
					new Button("PURCHASE", out BUTTONerrorTrialLevelPurchase),
					new Button("BACK", out BUTTONcancelErrorLevelTrial)
				}
			);
			
			new Menu(out IDmultiLoading,IDmultiplayer,
				new List<Button>
				{
					Button.Label("LOADING..."),
					Button.Separator,
					Button.Separator
				}
			);
			
			new Menu(out IDmultiError,IDmultiplayer,
				new List<Button>
				{
					Button.Label("NETWORK ERROR"),
					Button.Separator,
					new Button("BACK", out BUTTONcancelMultiError)
				}
			);
			
			// Parent 0 is the PRESS A menu; Back overrides it in pre-game and post-game.
			new Menu(out IDconfirmQuitSession,0,
				new List<Button>
				{
					Button.Label("QUIT SESSION ?"),
					Button.Separator,
					new Button("YES", out BUTTONconfirmQuitSession),
					new Button("NO", out BUTTONcancelQuitSession)
				}
			);
			
			// The settings menu lists confirm-quit as its parent, so backing out of settings asks
			// before leaving the session.
			new Menu(out IDmultiChooseGameSettings,IDconfirmQuitSession, //We'll just trigger this one
				new List<Button>
				{                                                        
                    Button.Separator,                                
                    Button.Separator,                                
					Button.Label("GAME SETTINGS"),
					Button.Separator,
					new Button("GO !", out BUTTONmultiLaunchNetworkGame),
					Button.Separator,
					new Button("LEVEL", out BUTTONmultiGameSettingsLevel),
					new Button("DURATION", out BUTTONmultiGameSettingsDuration),
					new Button("INVITE A FRIEND", out BUTTONmultiInvite)
				}
			);
			
			// Captions are built from durationMinutes; the three buttons are created one after
			// another, so their IDs differ by 1.
			new Menu(out IDchooseGameDuration,IDmultiChooseGameSettings,
                new List<Button>
                {
                    Button.Label("GAME DURATION"),
                    Button.Separator,
                    new Button(RenderCallbacks.GameSettings.durationMinutes[0]+" MINUTES", out BUTTONduration0), 
                    new Button(RenderCallbacks.GameSettings.durationMinutes[1]+" MINUTES", out BUTTONduration1), 
                    new Button(RenderCallbacks.GameSettings.durationMinutes[2]+" MINUTES", out BUTTONduration2)
                }
			);
			
			// Only labels and separators: session entries come from ScreenChoice.ChooseSession,
			// and A and Y are handled in HandleInput.
			new Menu(out IDchooseSession,IDmultiplayer, 
				new List<Button>
				{
					Button.Label("CHOOSE SESSION"),
					Button.Separator,
					Button.Label("PRESS Y TO REFRESH"),
					Button.Separator,
					Button.Separator
				}
			);
			
			new Menu(out IDwatchingPostGameResults,IDconfirmQuitSession,
				new List<Button>
				{
					Button.Label("GAME OVER"),
					Button.Separator,
					new Button("RESTART GAME", out BUTTONresultsHostRestartGame),
					new Button("NEW GAME", out BUTTONresultsHostNewGame)
				});
			#endregion
			//Menu Credits
			new Panel(IDcredits,850,Maximinus.MaximinusGame.splashTex,"Melradex is a one-man team\nfrom Springfield\n\nDon't hesitate to contact me\nfor feedback or comments\nEmail GAMES@STUDIO.EXAMPLE\n\nThanks to Alex SAMPLE for his\nvoxelizer tool BINVOX\nhttp://www.voxeltools.example/\n\t~tools/binvox/ \n\nMusic Credits Sam Doe\n@ MUSIC.EXAMPLE");
			
			// Loaded first so the controls panel can take the texture's width.
			Texture2D tempControlsTex=MaximinusGame.ContentManager.Load<Texture2D>("UI/controls");
			
			//Controls Menu (Late init to get texture size)
			new Panel(IDcontrols,tempControlsTex.Width,tempControlsTex,"");

			//Main Menu
			new Panel(IDmain,400,MaximinusGame.ContentManager.Load<Texture2D>("UI/GameName"),"");
			// Ratios set here apply to the panels constructed until the next change.
			Panel.RatioY = 0.73f;
			Panel.RatioX = 0.96f;
			
			#region Other specific panels
			new PanelCustom(IDgarage,Garage.Width,100,Garage.RenderCB);
			
			// Reads the corners of the most recently created Item, so this must stay right after
			// the garage panel's construction; the track runs at the vertical middle from start X
			// to end X.
			Garage.PanelStart = new Vector3(Item.LastCreatedItemStart.X,(Item.LastCreatedItemEnd.Y+Item.LastCreatedItemStart.Y)/2,0);
            Garage.PanelEnd=new Vector3(Item.LastCreatedItemEnd.X,Garage.PanelStart.Y,0);
			// Color cursor with world size 1 by 3.2499866 and an opaque interior.
			Garage.buttonColorCursor=new Cursor(out BUTTONcolorCursor, 1f,3.2499866f,false);
			
			ScreenChoice.ChooseLevel.PreLoad(IDchooseLevel,new Vector2(1.3f,1.35f));
			ScreenChoice.ChooseBots.PreLoad(IDchooseBotCount,new Vector2(0.75f,1.0f));
			//Select max bot count by default
            ScreenChoice.ChooseBots.Selection=Bot.Count-1;

			Panel.RatioY = 0.50f;
			Panel.RatioX = 0.90f;
			#endregion
			
			//Errors
			new PanelCustom(IDerrorPurchase, 300, 300, RenderCallbacks.RenderErrorPurchase);
			new PanelCustom(IDerrorLiveNotAllowed, 300, 300, RenderCallbacks.RenderErrorLive);
			new PanelCustom(IDerrorTrial, 300, 300, RenderCallbacks.RenderErrorTrial);
			new PanelCustom(IDerrorTrialLevel, 300, 300, RenderCallbacks.RenderErrorLevel);
			
			//Loadings
			new PanelCustom(IDmultiLoading, 300, 300, RenderCallbacks.RenderMultiLoading);
			
			// Two background rectangles: the settings block (0 to 280) and the player list from
			// 298, tall enough for MaxPlayers rows plus 10 pixels.
			new PanelCustom(IDmultiChooseGameSettings,400,620, RenderCallbacks.GameSettings.DrawCurrentInfo,
				new List<Rectangle>
				{
					new Rectangle(0,0,400,280),
					new Rectangle(0,298,400,Player.MaxPlayers*Background.Height+10)
				});
            
            new PanelCustom(IDmultiplayer,300,300,RenderCallbacks.RenderWaitForCurrentRequestToFinish);
			new PanelCustom(IDchooseBotMode, 300, 300, RenderCallbacks.ChooseBotMode.RenderExplanations);

			// Different placement for the two strip panels built next.
			Panel.RatioY = 0.08f;
			Panel.RatioX = 1.00f;
			new PanelCustom(IDwatchingPostGameResults,PanelScoresWidth,40,RenderCallbacks.RenderWaitForHostNewGame);
			// Free-standing (-1) panel; Panel.Update shows it on the main menu when a newer
			// version is reported.
			PanelNewVersionAvailable = new PanelCustom(-1,400,80,RenderCallbacks.RenderNewVersionAvailable);
			
			Panel.RatioY = 0.50f;
			Panel.RatioX = 0.90f;
			
			ScreenChoice.ChooseSession.PreLoad(IDchooseSession,new Vector2(1.0f,1.1f));
			
			ScreenChoice.ChooseDebug.PreLoad(IDdebug,new Vector2(1.0f,1.1f));

			Panel.RatioX = 1.0f;
			// Free-standing scores panel, 100 + MaxPlayers rows + 50 pixels tall.
			PanelScores = new PanelCustom(-1, PanelScoresWidth,100+Background.Height*Player.MaxPlayers+50, NetScores.Render);
				
			// Arms the one-time atlas pass in PreRender.
			ReadyToPreRender = true;
			PreLoaded = true;
		}

        public static bool PreLoaded=false;
		
        public static Texture2D LevelThumbsSource=null;
        #endregion
        
        #region Render function
        /// <summary>
        /// Per-frame off-screen drawing. Textures needed before loading is complete are drawn
        /// first; once PreLoad has run, panels whose content is stale are redrawn; and once, the
        /// button atlas is built, MenusBlock is created and every linked panel gets its first
        /// render.
        /// </summary>
        public static void PreRender()
		{
			#region Passive Rendereable
			if (PanelControlsReadyToRender)
			{
				try
				{
					MenuInstances[IDcontrols].Panel.Render();
					// Cleared only after success, so a failed draw is retried next frame.
					PanelControlsReadyToRender = false;
				} catch(Exception){}
			}
			NetPlayerList.PreRender(); //Not adding it to instance of "NetMenus"
			Tank.Flag.PreRender();
			#endregion

			// Everything below needs the menus and panels from PreLoad.
			if (PreLoaded == false) return;
			
			#region Actives/Conditional Renderable
			try
			{
				NetScores.LabelsRender.PreRender(); //Not adding it to instance of "NetMenus"
				#region IDGameSettings
				// The settings panel is redrawn in pre-game only when its slide-out has finished
				// (Y at 0), its content is stale and the player list render is ready; Panel.Update
				// keeps it hidden until then.
				if (NetGame.State == NetGame.StateT.PreGame &&
				    MenuInstances[IDmultiChooseGameSettings].Panel.Transitions[0].Y<=0 && //Panel's info movement has stopped      
				    !RenderCallbacks.GameSettings.IsPanelGameSettingsUpToDate && NetPlayerList.UpToDate)
				{
					MenuInstances[IDmultiChooseGameSettings].Panel.Render();
				}
				#endregion

				#region ChooseSession
				// Session list: while current and up to date it is refreshed every 90 frames; when
				// stale it is redrawn once the panel has slid out.
				if(currentMenuIndex==IDchooseSession)
					if (ScreenChoice.ChooseSession.UpToDate?MaximinusGame.CurrentFrame%(90)==0:MenuInstances[IDchooseSession].Panel.Transitions[0].Y<=0)
					{
						MenuInstances[IDchooseSession].Panel.Render();
					}
				#endregion
				
				#region Debug Things
				// Debug and bot-mode panels redraw when stale; bot mode also waits for its panel
				// to be hidden.
				if (currentMenuIndex==IDdebug && !ScreenChoice.ChooseDebug.UpToDate)
				{
					MenuInstances[IDdebug].Panel.Render();
				}
				#endregion
				
				#region ChooseBotMode
				else if (currentMenuIndex==IDchooseBotMode && MenuInstances[IDchooseBotMode].Panel.Transitions[0].Y<=0 && !RenderCallbacks.ChooseBotMode.UpToDate)
				{
					MenuInstances[IDchooseBotMode].Panel.Render();
				}
				#endregion
				
				#region PostGameResults
				// Scores redraw each frame the panel is enabled and both the label and player list
				// renders are current.
				if (PanelScores.Enabled &&NetScores.LabelsRender.UpToDate &&NetPlayerList.UpToDate)
				{
					PanelScores.Render();
				}
				#endregion

				// The update notice is drawn once.
				if (!PanelNewVersionAvailableUpToDate)
				{
					PanelNewVersionAvailable.Render();
					PanelNewVersionAvailableUpToDate = true;
				}
			} catch (Exception){}
			#endregion
			
			#region First Pass Block Render
			// Atlas pass, run once after PreLoad.
			if (ReadyToPreRender == false) return;
			try
			{
				// One cell per non-null button, plus one for the garage cursor and one per
				// ScreenChoice cursor.
				int linesCount = 0;
				foreach (Menu menu in MenuInstances)
					foreach (Button button in menu.buttons)
						if(button!=null) ++linesCount;
				linesCount += 1 + ScreenChoice.Instances.Count;
				
				int width = CellPerLine * Background.Width;
				// Rows = 1 + cells / 6 with integer division, which always covers every cell: 70
				// cells give 12 rows, room for 72.
				int height = (1+linesCount/CellPerLine)*Background.Height;
				
				// New target sized to whole cells; its row count is passed to Button.Render to
				// compute V coordinates.
				Render = Drawing3D_V2.NewRenderTarget(width,height);
				MaximinusGame.Draw2D.Device.SetRenderTarget(Render);
				MaximinusGame.Draw2D.Device.Clear(Color.Transparent);
				SB.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);

				// Cells are numbered in the same order as counted above: menu buttons, then the
				// garage cursor, then ScreenChoice cursors.
				int counter = 0;
				foreach (Menu menu in MenuInstances)
					foreach (Button button in menu.buttons)
						button?.Render(height/Background.Height, counter++);
				Garage.buttonColorCursor.Render(height/Background.Height, counter++);

				foreach (ScreenChoice screenChoice in ScreenChoice.Instances)
				{
					screenChoice.Cursor.Render(height/Background.Height,counter++);
				}
			
				SB.End();

				// Created only now, because the constructor passes the finished atlas to the base
				// GUI.
				Menus = new MenusBlock();
				foreach (Menu menu in MenuInstances)
				{
					// First render of every linked panel; each switches to its own target.
					if(menu.Panel!=null) menu.Panel.Render();
				}
				// Back to the back buffer.
				MaximinusGame.Draw2D.Device.SetRenderTarget(null);

				// Not repeated; HasBeenPreRendered signals that the atlas exists.
				ReadyToPreRender = false;
				HasBeenPreRendered = true;
			}catch(Exception){}
			#endregion
		}
		#endregion

		/// <summary>
		/// Collects quads for all menus' buttons, the garage color cursor and the ScreenChoice
		/// widgets.
		/// </summary>
		public override List<Vertex> BuildVertices()
		{
			List<Vertex> vertices=new List<Vertex>();

			foreach (Menu menu in MenuInstances)
				menu.BuildVertices(vertices);

			// Trims 1/12 of the track at each end: a span from 0 to 12 becomes 1 to 11. PanelStart
			// and PanelEnd keep the trimmed values.
			float xGap = Garage.GapXasRatio * (Garage.PanelEnd.X - Garage.PanelStart.X);

			Garage.PanelStart.X += xGap;
			Garage.PanelEnd.X -= xGap;
			// The cursor quad spans from PanelEnd to PanelStart, and Update sets its X transition
			// to 1 - ColorChosen.
			new Item(vertices,BUTTONcolorCursor,Garage.buttonColorCursor.uvStart,Garage.buttonColorCursor.uvEnd,Garage.PanelEnd,Garage.PanelStart,Garage.buttonColorCursor.WidthWorldSpace,Garage.buttonColorCursor.HeightWorldSpace); 
			
			ScreenChoice.BuildVertices(vertices);
			
			return vertices;
		}

		/// <summary>
		/// Per-frame menu logic: network-state checks, the input direction for the current menu,
		/// transitions for all menus, and leaving error menus once the system guide closes with the
		/// problem resolved.
		/// </summary>
		public override void Update()
		{
			// Returning to the main or multiplayer menu ends network-game mode.
			if (Enabled && NetGame.IsNetworkGame)
			{
				if (currentMenuIndex == IDmain ||
				    currentMenuIndex == IDmultiplayer)
				{
					NetGame.IsNetworkGame=false;
				}
			}

			// A session lost without a user request in a network game switches to the network
			// error menu, once.
			if (Enabled && NetGame.IsNetworkGame && !Networking.Utils.SessionOK &&
			    !NetGame.IsNetGameEndedByUserRequestNotError && currentMenuIndex != IDmultiError)
			{
				ChangeMenu(IDmultiError);
			}

			// Only the current menu reads the stick.
			if (Enabled) CurrentMenu.UpdateInputDir();
			foreach (Menu menu in MenuInstances)
			{
				menu.Update(Transitions);
			}
			// The color cursor appears with the garage panel, and its X transition carries the
			// position: ColorChosen 0.25 gives 0.75.
			Transitions[BUTTONcolorCursor].Y = MenuInstances[IDgarage].Panel.Transitions[0].Y;
			Transitions[BUTTONcolorCursor].X = 1.0f - Garage.ColorChosen;
			
			ScreenChoice.Update(Transitions,MenuInstances);
			
			// Each check fires on the frame the guide closes (visible last frame, not now), and
			// only if the cause of the error is gone: purchase is now possible, or online sessions
			// are allowed.
			if (currentMenuIndex == IDerrorPurchase && GuideWasVisible && !Guide.IsVisible &&
			    Trial.IsTrialAndCanPurchase(MaximinusGame.Input.PlayerIndex))
			{
				CurrentMenu.Back();
			}
			else if (currentMenuIndex == IDerrorLiveNotAllowed && GuideWasVisible && !Guide.IsVisible &&
			         Trial.UserAllowOnlineSessions(MaximinusGame.Input.PlayerIndex))
			{
				CurrentMenu.Back();
			}
			else if (currentMenuIndex == IDerrorTrial || currentMenuIndex == IDerrorTrialLevel)
			{
				// Trial errors close as soon as the game is no longer a trial.
				if (!Trial.IsTrial)
				{
					CurrentMenu.Back();
				}
			}

			// Stored after the checks, so the next frame sees this frame's guide state.
			GuideWasVisible = Guide.IsVisible;

			base.Update();
			// Reset to 0 after the base update each frame.
			Draws.Effect.Parameters["HealfOffsetUVxGUI"].SetValue(0);
		}
		
		/// <summary>
		/// Menu for currentMenuIndex; valid only once PreLoad has built MenuInstances.
		/// </summary>
		public static Menu CurrentMenu => MenuInstances[currentMenuIndex];
		
		/// <summary>
		/// Runs the action of an activated button ID; each ID maps to one branch, and some branches
		/// forward to another action.
		/// </summary>
		private static void TriggerAction(int buttonID)
		{
			if (buttonID == BUTTONmainDeathMatch)
			{
				ChangeMenu(IDmultiplayer);
			}
			else if (buttonID == BUTTONmainTraining || buttonID == BUTTONmainFreeRoam)
			{
				// Training and free-roam share level choice; IsFreeRoam later decides whether the
				// bot count is asked.
				NetGame.IsFreeRoam = (buttonID == BUTTONmainFreeRoam);
				ChangeMenu(IDchooseLevel);
			}
			else if (buttonID == BUTTONmainPurchase) {
				if (Trial.IsTrialAndCanPurchase(MaximinusGame.Input.PlayerIndex))
				    Utils.ShowMarketPlace_DontRaiseException(MaximinusGame.Input.PlayerIndex);
				else
					ChangeMenu(IDerrorPurchase);
			}
			else if (buttonID == BUTTONerrorTrialPurchase || buttonID == BUTTONerrorTrialLevelPurchase)
			{
				// Trial-error purchase buttons run the main purchase action, which opens the
				// marketplace or the purchase error.
				TriggerAction(BUTTONmainPurchase);
			}
			else if (buttonID == BUTTONmultiCreateLive || buttonID == BUTTONmultiFindLive || buttonID == BUTTONmultiCreateSystemLink ||
			    buttonID == BUTTONmultiFindSystemLink)
			{
				NetCallbacks.TriggerMenuAction(buttonID);
			}
			else if (buttonID == BUTTONerrorLiveSignIn || buttonID == BUTTONerrorPurchaseSignIn)
			{
				try
				{
					// Opens the system sign-in with one pane, online-only for the Live error;
					// failures to open are ignored.
					Guide.ShowSignIn(1, buttonID == BUTTONerrorLiveSignIn);
				}
				catch (Exception){}
			}
			else if (buttonID == BUTTONmainGarage)
			{
				ChangeMenu(IDgarage);
			}
			else if (buttonID == BUTTONmainControls)
			{
				ControlsWasCalledFromPause = false;
				ChangeMenu(IDcontrols);
			}
			else if (buttonID == BUTTONmainCredits)
			{
				ChangeMenu(IDcredits);
			}
			else if (buttonID == BUTTONmainQuit)
			{
				ChangeMenu(IDconfirmQuit);
			}
			else if (buttonID == BUTTONconfirmQuit)
			{
				// Exit is marked deferred and pending updates are synchronised before the game
				// exits.
				Updates.DeferredExit = true;
				Updates.SynchronizeBeforeWorldChange_Serial(false);
				MaximinusGame.Instance.Exit();
			}
			else if (buttonID == BUTTONpauseResume)
			{
				Menus.Enabled = false;
			}
			else if (buttonID == BUTTONpauseMainMenu)
			{
				QuitWasCalledFromGameplay = false;
				ChangeMenu(IDconfirmQuitToMainMenu);
			}
			else if (buttonID == BUTTONpauseControls)
			{
				ControlsWasCalledFromPause = true;
				ChangeMenu(IDcontrols);
			}
			else if (buttonID == BUTTONconfirmQuitToMainMenu || buttonID==BUTTONbotGameOverMainMenu)
			{
				// Ends any session, then loads the intro level.
				NetGame.RequestEndSession(true);
				LoadScreen.InitiateLoad(Updates.IntroLevelIndex);
			}
			else if (buttonID == BUTTONpauseDebug)
			{
				ChangeMenu(IDdebug);
			}
			else if (buttonID == BUTTONcancelQuit || buttonID == BUTTONcancelQuitToMainMenu ||
			         buttonID == BUTTONcancelMulti || buttonID == BUTTONcancelErrorLive ||
			         buttonID == BUTTONcancelErrorPurchase ||
			         buttonID == BUTTONcancelErrorTrial || buttonID == BUTTONcancelErrorLevelTrial ||
			         buttonID == BUTTONcancelMultiError || buttonID== BUTTONcancelQuitSession)
			{
					CurrentMenu.Back();
			} 
			else if (buttonID == BUTTONmultiGameSettingsLevel)
			{
				ChangeMenu(IDchooseLevel);
			} else if (buttonID == BUTTONmultiGameSettingsDuration)
			{
				ChangeMenu(IDchooseGameDuration);
			} else if (buttonID == BUTTONmultiInvite)
			{
				Utils.GuideShowGameInvite_DontRaiseException(MaximinusGame.Input.PlayerIndex);
			} else if (buttonID == BUTTONduration0 || buttonID == BUTTONduration1 || buttonID==BUTTONduration2)
			{
				// Index from the ID offset: with consecutive IDs, BUTTONduration2 gives 2, i.e. 5
				// minutes.
				NetGame.DurationIndex=(buttonID-BUTTONduration0);
				CurrentMenu.Back();
			}
			else if (buttonID == BUTTONmultiLaunchNetworkGame)
			{
				// Setting the state to Loading starts the match.
				NetGame.State = NetGame.StateT.Loading;
			}
			else if (buttonID == BUTTONconfirmQuitSession)
			{
				// In the intro it goes back to multiplayer; otherwise it follows the quit-to-main
				// path, which ends the session again and loads the intro.
				NetGame.RequestEndSession(true);//Break connection between host and clients
				
				//hacky but save us trouble later if other levels is added in intro
				if(Updates.IsIntro) ChangeMenu(IDmultiplayer);
				else TriggerAction(BUTTONconfirmQuitToMainMenu);
			} else if(buttonID == BUTTONpauseHostRestartGame || buttonID== BUTTONresultsHostRestartGame)
			{
				// A network restart goes through the game state; an offline restart reloads the
				// current level.
				if(NetGame.IsNetworkGame)  
					NetGame.State = NetGame.StateT.Loading; 
				else	LoadScreen.InitiateLoad(Updates.CurrentLevelIndex);

			} else if (buttonID == BUTTONpauseHostNewGame || buttonID == BUTTONresultsHostNewGame)
			{
				// New game returns everyone to pre-game settings.
				NetGame.State = NetGame.StateT.PreGame;
			} else if (buttonID == BUTTONbotModeFreeForAll || buttonID==BUTTONbotModeLoneWolf)
			{
				// Lone wolf sets the player against all the bots.
				Bot.SuperHardcorePlayerVersusBots=(buttonID==BUTTONbotModeLoneWolf);
				LoadScreen.InitiateLoad(ScreenChoice.ChooseLevel.Selection);
			} else if (buttonID == BUTTONbotGameOverRestart)
			{
				LoadScreen.InitiateLoad(Updates.CurrentLevelIndex);
			}
		}

		public static void ChangeToGameSettings()
		{
			ChangeMenu(IDmultiChooseGameSettings);
		}
		
		public static void ChangeToPostGameResults()
		{
			ChangeMenu(IDwatchingPostGameResults);
		}

		/// <summary>
		/// Switches the shown menu and enables the menu layer. In the trial, the paint shop and
		/// multiplayer are redirected to the trial error, and the recursive call handles that error
		/// menu.
		/// </summary>
		public static void ChangeMenu(int menuID)
		{
			// Going back to PRESS A clears the remembered player index.
			if (menuID == IDpressA)
			{
				MaximinusGame.Input.ForgetPlayerIndex();
			}
			
			if (Trial.IsTrial)
			{
                if (menuID == IDgarage || menuID == IDmultiplayer)
				{
					ChangeMenu(IDerrorTrial);
					return;
				}
			}
			
			if (menuID == IDgarage)
			{
				// The paint shop puts its color cursor ID in the shader parameter.
				Draws.Effect.Parameters["IndexCursorGUI"].SetValue(BUTTONcolorCursor);
			}
				
			// ScreenChoice widgets are told about the new menu before currentMenuIndex changes.
			ScreenChoice.OnEnabled(menuID);
			
			Menus.Enabled = true;
			currentMenuIndex = menuID;
		}

		/// <summary>
		/// Chooses where Back from quit-to-main goes: true closes the menus, false returns to
		/// pause; pause's MAIN MENU button sets it false.
		/// </summary>
		public static bool QuitWasCalledFromGameplay = true;
		/// <summary>
		/// True when controls were opened from pause, so Back returns there.
		/// </summary>
		public static bool ControlsWasCalledFromPause = false;
		
		/// <summary>
		/// Guide visibility as of the previous Update, for detecting the frame it closes.
		/// </summary>
		private static bool GuideWasVisible = false;
		#endregion
	}
}
