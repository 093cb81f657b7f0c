/*
 * Sets up the game window, menu, sound engine, storage, network and sign-in handling in its
 * constructor, then uses Update to switch between the menu and a Level component. Menu flags drive
 * the switch: selectionMade with selectedMode 0 starts a one-player Level, mode 1 a two-player
 * Level, and mode 4 exits. Something can disable a running Level: a sign-in, a sign-out, or a
 * controller or trial change. When that happens, the next check in Update removes and disposes it
 * and brings the menu back. Storage and network events are mostly traced. Static fields share
 * graphics, menu, options, sound, profiles and render targets with other classes.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;

using Highscores2;

namespace BlazingBalls
{
    /// <summary>
    /// This is the main class of the actual game. All game logic begins here.
    /// </summary>
    public class BlazingBalls : Game
	{
        //Graphics Device Manager:
        public static GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;

        //Other Game Members:
        public static GameMenu mainMenu;

        /// <summary>
        /// The current Level component; a new instance is created on each menu selection, and it is
        /// disposed once it is found disabled while mainGameRunning is set.
        /// </summary>
        Level mainGame;
        /// <summary>
        /// True from the frame a Level is started until Update sees it disabled and tears it down;
        /// the sign-out handler also reads it.
        /// </summary>
        Boolean mainGameRunning = false;

        /// <summary>
        /// Previous-frame copies of Guide.IsTrialMode and mainMenu.controllerFound, stored at the
        /// end of Update so the next Update can detect a change.
        /// </summary>
        Boolean oldTrialMode = false;
        Boolean oldControllerFound = false;

        Boolean isHighscores = true;
        /// <summary>
        /// Filled in LoadContent: the full viewport and its top and bottom halves.
        /// </summary>
        Viewport defaultViewport;
        Viewport p1of2Viewport;
        Viewport p2of2Viewport;


        //Player profiles:
        public static Gamer gamer1Profile;
        public static Gamer gamer2Profile;
        /// <summary>
        /// Both controllers are copied from the menu's activePlayer and player2 at the start of
        /// every Update.
        /// </summary>
        public static PlayerIndex mainPlayerController;
        public static PlayerIndex secondPlayerController;

        //Game options:
        public static Options gameOptions;

        //Sound engine:
        public static SFXEngine soundEngine;

        //Text for clarity:
        List<Text> events = new List<Text>();

        //Render Targets:
        public static RenderTarget2D stdRenderTarget;
        /// <summary>
        /// Both are created in LoadContent at 1280×720, the render target with a 24-bit depth and
        /// 8-bit stencil buffer.
        /// </summary>
        public static Texture2D stdTex2D;


        //Storage System
        public static Boolean userDeclinedStorage = false;
        /// <summary>
        /// When set, Update calls ReselectStorage once, on a frame when the menu is enabled and
        /// visible, then clears it; declining storage also clears it.
        /// </summary>
        public static Boolean retryStorage = false;
        /// <summary>
        /// The Level is added to Components only while this is false; it is set on adding and
        /// cleared on teardown.
        /// </summary>
        Boolean mainGameLoaded;

        /// <summary>
        /// Requests a 1280×720 HiDef back buffer without vsync and registers components; the menu
        /// gets DrawOrder 100 and Levels later get 110, and components with a higher DrawOrder are
        /// drawn later.
        /// </summary>
        public BlazingBalls()
        {
            //Graphics Manager Init
            graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = 1280;
            graphics.PreferredBackBufferHeight = 720;

            //Content Path
            Content.RootDirectory = "Content";

            //Minimum pixel shader profile
            graphics.GraphicsProfile = GraphicsProfile.HiDef;

            //Sync
            graphics.SynchronizeWithVerticalRetrace = false;

            //Component add:
            Components.Add(new GamerServicesComponent(this));

            //Menu config and addition:
            mainMenu = new GameMenu(this, Content);
            Components.Add(mainMenu);
            mainMenu.Visible = true;
            
            //Sound engine
            soundEngine = new SFXEngine(Content);
            // The sound engine is ready from the constructor on, before LoadContent runs.
            soundEngine.init();

            //Sets the game menu to be DRAWN on top of everything:
            mainMenu.DrawOrder = 100;

            //Attach our storage component.
            Storage st = Storage.Attach(this, true);
            // Each storage event is routed to a handler in the Highscore events region below.
            st.HighscoresChanged += new EventHandler(HighscoresChanged);
            st.LoadComplete += new EventHandler(st_LoadComplete);
            st.NewHighscoreFound += new HighscoreEventHandler(st_NewHighscoreFound);
            st.SaveComplete += new EventHandler(st_SaveComplete);
            st.UserRefusedStorage += new EventHandler(st_UserRefusedStorage);

            // Network events are traced through PrintEvent; a disconnection also starts a
            // highscore share.
            Network nw = Network.Attach(this);
            nw.SessionDisconnected += new EventHandler(nw_SessionDisconnected);
            nw.SessionEstablished += new SessionEstablishedHandler(nw_SessionEstablished);
            nw.TryingConnection += new EventHandler(nw_TryingConnection);
            nw.GamerJoined += new GamerEventHandler(nw_GamerJoined);
            nw.GamerLeft += new GamerEventHandler(nw_GamerLeft);

            //Auto re-check best player when player signs in or out
            SignedInGamer.SignedOut += new EventHandler<SignedOutEventArgs>(gs_GamerSignedOut);
            // These are static SignedInGamer events, so the handlers run for any controller, not
            // only those of players in a match.
            SignedInGamer.SignedIn += new EventHandler<SignedInEventArgs>(gs_GamerSignedIn);

            
        }

        /// <summary>
        /// Copies the new gamer's picture and gamertag into the menu slot whose controller matches,
        /// then stops any existing Level.
        /// </summary>
        void gs_GamerSignedIn(object sender, SignedInEventArgs e)
        {
            if (mainMenu != null)
            {
                foreach (SignedInGamer player in SignedInGamer.SignedInGamers)
                {
                    // Requiring both the event gamer's index and the active player's index means
                    // other signed-in gamers in the loop change nothing.
                    if (player.PlayerIndex == e.Gamer.PlayerIndex && player.PlayerIndex == mainMenu.activePlayer)
                    {
                        gamer1Profile = player;
                        mainMenu.player1Pic = player.GetProfile().GamerPicture;
                        mainMenu.player1Tag = player.Gamertag;
                    }
                    if (mainMenu.player2Found && player.PlayerIndex == e.Gamer.PlayerIndex && player.PlayerIndex == mainMenu.player2)
                    {
                        gamer2Profile = player;
                        mainMenu.player2Pic = player.GetProfile().GamerPicture;
                        mainMenu.player2Tag = player.Gamertag;
                    }
                }

                // Any Level, running or not, is disabled and hidden; Update tears it down next
                // frame if mainGameRunning is set. Clearing controllerFound means the menu's later
                // false-to-true change also restarts storage loading.
                if (mainGame != null)
                {
                    mainGame.Enabled = false;
                    mainGame.Visible = false;
                    mainMenu.controllerFound = false;
                    mainMenu.player2Found = false;
                }
            }
        }

        /// <summary>
        /// Falls back to a controller picture and a "Controller N" label chosen by the leaving
        /// gamer's PlayerIndex, e.g. PlayerIndex.Three gives "Controller 3", then stops any Level.
        /// </summary>
        void gs_GamerSignedOut(object sender, SignedOutEventArgs e)
        {
                        // The first slot is reset only when the active player signed out;
                        // player2Found is cleared inside, so the second-slot block below then does
                        // not run.
                        if (e.Gamer.PlayerIndex == mainMenu.activePlayer)
            {
                mainMenu.activePlayer = e.Gamer.PlayerIndex;
                mainMenu.controllerFound = true;
                mainMenu.player2Found = false;
                switch (e.Gamer.PlayerIndex)
                {
                    case PlayerIndex.One:
                        mainMenu.player1Pic = Content.Load<Texture2D>("ctrl1");
                        mainMenu.player1Tag = "Controller 1";
                        break;
                    case PlayerIndex.Two:
                        mainMenu.player1Pic = Content.Load<Texture2D>("ctrl2");
                        mainMenu.player1Tag = "Controller 2";
                        break;
                    case PlayerIndex.Three:
                        mainMenu.player1Pic = Content.Load<Texture2D>("ctrl2");
                        mainMenu.player1Tag = "Controller 3";
                        break;
                    case PlayerIndex.Four:
                        mainMenu.player1Pic = Content.Load<Texture2D>("ctrl2");
                        mainMenu.player1Tag = "Controller 4";
                        break;
                    default:
                        mainMenu.player1Pic = Content.Load<Texture2D>("ctrl1");
                        mainMenu.player1Tag = "Controller 1";
                        break;
                }
            }
            // Runs for the second slot only when the first block did not.
            if (mainMenu.player2Found && e.Gamer.PlayerIndex == mainMenu.player2)
            {
                mainMenu.player2Found = true;
                switch (e.Gamer.PlayerIndex)
                {
                    case PlayerIndex.One:
                        mainMenu.player2Pic = Content.Load<Texture2D>("ctrl1");
                        mainMenu.player2Tag = "Controller 1";
                        break;
                    case PlayerIndex.Two:
                        mainMenu.player2Pic = Content.Load<Texture2D>("ctrl2");
                        mainMenu.player2Tag = "Controller 2";
                        break;
                    case PlayerIndex.Three:
                        mainMenu.player2Pic = Content.Load<Texture2D>("ctrl2");
                        mainMenu.player2Tag = "Controller 3";
                        break;
                    case PlayerIndex.Four:
                        mainMenu.player2Pic = Content.Load<Texture2D>("ctrl2");
                        mainMenu.player2Tag = "Controller 4";
                        break;
                    default:
                        mainMenu.player2Pic = Content.Load<Texture2D>("ctrl1");
                        mainMenu.player2Tag = "Controller 1";
                        break;
                }
            }

            //Assume no guerilla tactics
            if (mainGame != null)
            {
                // Example: in a running two-player match, if players[1].controller is Two and that
                // gamer signs out, controllerFound is cleared and the Level is stopped before
                // returning.
                if (mainGame.Visible && mainGame.Enabled && mainGameRunning)
                {
                    
                    for (int playerNum = 0; playerNum < mainGame.numberOfPlayers; playerNum++)
                    {
                        if (mainGame.players[playerNum].controller == e.Gamer.PlayerIndex)
                        {
                            mainMenu.controllerFound = false;
                            mainGame.Visible = false;
                            mainGame.Enabled = false;
                            return;
                        }
                    }
                }
                // Reached when no match is running or the leaving gamer isn't in it; the Level is
                // still disabled and hidden.
                mainGame.Enabled = false;
                mainGame.Visible = false;
            }
        }

        #region Highscore events
        void st_UserRefusedStorage(object sender, EventArgs e)
        {
            // Clearing retryStorage stops the menu-time reselect in Update.
            userDeclinedStorage = true;
            retryStorage = false;
            PrintEvent("User Refused Storage");
        }

        void nw_GamerLeft(object sender, GamerEventArgs e)
        {
            PrintEvent("GamerLeft: " + e.Gamer.Gamertag);
        }

        void nw_GamerJoined(object sender, GamerEventArgs e)
        {
            PrintEvent("GamerJoined: " + e.Gamer.Gamertag);
        }

        void nw_TryingConnection(object sender, EventArgs e)
        {
            PrintEvent("Retrying Connection");
        }

        void nw_SessionEstablished(object sender, SessionEstablishedEventArgs e)
        {
            PrintEvent("Session Established: " + e.Session.Host.Gamertag);
        }

        void nw_SessionDisconnected(object sender, EventArgs e)
        {
            PrintEvent("Session Disconnected");
            // A dropped session right away starts another highscore share.
            Network.Instance.ShareSomeHighscores();
        }

        void st_SaveComplete(object sender, EventArgs e)
        {
            PrintEvent("SaveComplete");
        }

        void st_NewHighscoreFound(object sender, HighscoreEventArgs e)
        {
            // Traces whether the score came over the network, then its gamertag, score, gametype
            // and both ranks.
            PrintEvent(string.Format("NewHighscoreFound {0} {1} {2} {3} {4} {5}",
                e.FromNetwork,
                e.Score.Gamertag,
                e.Score.Score,
                e.Score.Gametype,
                e.RankInGametype,
                e.RankInGamertag));

            // Duplicate entries are removed after each new score.
            Storage.Instance.KillAnyDupes();
        }

        void st_LoadComplete(object sender, EventArgs e)
        {
            PrintEvent("LoadComplete");
        }

        public void HighscoresChanged(object sender, System.EventArgs e)
        {
            PrintEvent("HighscoresChanged");
        }
        #endregion

        /// <summary>
        /// Every event handler logs through here; Trace output goes to whatever trace listeners are
        /// attached.
        /// </summary>
        private void PrintEvent(string str)
        {
            Trace.WriteLine(str);
        }

		/// <summary>
		/// Hooks the unhandled-exception handler and creates default Options before
		/// base.Initialize, which initialises registered components and calls LoadContent.
		/// </summary>
		protected override void Initialize()
		{
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.UnhandledException += new
            UnhandledExceptionEventHandler(currentDomain_UnhandledException);
            gameOptions = new Options();

            base.Initialize();
        }

        void currentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only the message is traced; handling this event does not stop the runtime from
            // ending the process.
            Exception ex = (Exception)e.ExceptionObject;
            // A real solution would log this appropriately.
            Trace.WriteLine(ex.Message);
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);

            //Initialize viewports:
            defaultViewport = GraphicsDevice.Viewport;
            // Viewport is a struct, so each assignment copies it. With a 720-high viewport at Y 0,
            // the top half is Y 0 height 360 and the bottom half is Y 360 height 360.
            p1of2Viewport = defaultViewport;
            p1of2Viewport.Height = p1of2Viewport.Height / 2;
            p2of2Viewport = p1of2Viewport;
            p2of2Viewport.Y = p2of2Viewport.Y + p2of2Viewport.Height;

            //Initialize render targets
            stdRenderTarget = new RenderTarget2D(GraphicsDevice, 1280, 720, false,
                GraphicsDevice.DisplayMode.Format, DepthFormat.Depth24Stencil8);
            stdTex2D = new Texture2D(GraphicsDevice, 1280, 720);

            //Get Stencil Mode
            graphics.PreferredDepthStencilFormat = SelectStencilMode();
        }

        /// <summary>
        /// Returns Depth24Stencil8 when the default adapter supports the HiDef profile, and throws
        /// InvalidOperationException otherwise.
        /// </summary>
        private static DepthFormat SelectStencilMode()
        {
            const DepthFormat preferredStencilFormat = DepthFormat.Depth24Stencil8;
            GraphicsAdapter adapter = GraphicsAdapter.DefaultAdapter;
            SurfaceFormat format = adapter.CurrentDisplayMode.Format;

            if (adapter.IsProfileSupported(GraphicsProfile.HiDef))
            {
                return preferredStencilFormat;
            }
            else
            {
                throw new InvalidOperationException("Could Not Find Stencil Buffer for Default Adapter");
            }
        }


        #region CanPlayerJoinNet
        /// <summary>
        /// Determines if a player can join a net session or not
        /// </summary>
        public static bool CanPlayerJoinNet(PlayerIndex player)
        {
            // Indexing by PlayerIndex yields null when nobody is signed in on that controller,
            // giving false; a profile not signed in to Live also gives false; otherwise the
            // online-sessions privilege decides.
            SignedInGamer gamer1 = Gamer.SignedInGamers[player];

            if (gamer1 == null)
            {
                return false;
            }
            if (!(gamer1.IsSignedInToLive))
            {
                return false;
            }
            return (gamer1.Privileges.AllowOnlineSessions);
        }
        #endregion

        protected override void Update(GameTime gameTime)
        {
            // Components update first, so this frame's menu and Level flags are read after their
            // Update.
            base.Update(gameTime);

            //Makes sure first player always has updated controller
            mainPlayerController = mainMenu.activePlayer;
            secondPlayerController = mainMenu.player2;

            //If we just connected a gamepad or exited  trial mode:
            if (((oldControllerFound != mainMenu.controllerFound && mainMenu.controllerFound)
                || Guide.IsTrialMode != oldTrialMode) && !Guide.IsTrialMode) //Second condition is just in case we hit _Start_ then connected a gamepad.
            {
                //Storage shit, bro.
                if (!Storage.Instance.StartLoading())
                    Storage.Instance.ReselectStorage();

                // Reached when a controller was just found or the trial state changed, and only
                // outside trial mode. If loading cannot start, the storage device is reselected.
                // Highscores are shared only when the main player may go online.
                if (CanPlayerJoinNet(mainPlayerController))
                {
                    Network.Instance.ShareSomeHighscores();
                }

                //If a game is running, stop it rudely:
                if (mainGameRunning)
                {
                    // The Level is only disabled here; the teardown block below sees it disabled
                    // and removes it in this same Update.
                    mainGame.Enabled = false;
                }
            }
            //Problem: when the game finishes, we don't want the level to STOP UPDATING SOMEHOW (the render target becomes blue) >:(
            //Stupid peer review.
            if (mainGameRunning && mainGame.Enabled != true)
            {
                // Teardown for a running Level disabled by any path: the menu returns and the
                // Level is removed and disposed. mainGameLoaded is cleared so the next start adds
                // its Level, menu music restarts and the level choice resets to 0.
                Trace.WriteLine("Enabling mainMenu");
                mainMenu.Visible = true;
                mainMenu.Enabled = true;
                mainGameRunning = false;
                Trace.WriteLine("Removing mainGame from component stack...");
                // Removal comes before Dispose so the component loop no longer updates or draws
                // the disposed Level.
                this.Components.Remove(mainGame);
                Trace.WriteLine("mainGame REMOVED!");
                mainGame.Dispose();
                mainGameLoaded = false;
                soundEngine.PlayMenuMusic();
                mainMenu.selectedLevel = 0;
            }

            //1-Player-Mode:
            if(mainMenu.selectionMade == true && mainMenu.selectedMode == 0)
            {
                //Disables Rendering of the Main Menu but allows Player Ready Check to stay alive
                mainMenu.Enabled = false;
                // Mode 0, one player: the menu stops updating and drawing while a new Level is
                // created.
                mainMenu.Visible = false;
                Trace.WriteLine("mainMenu set inactive");

                //Instantiations/configurations here:
                //Arguments: None (Single/Multiplayer determined within until utilization)
                mainGame = new Level(this);
                Trace.WriteLine("mainGame instantiation called");

                //Load mainGame only once per start:
                if (mainGameLoaded != true)
                {
                    Trace.WriteLine("Adding component...");
                    try
                    {
                        // A failure is traced and rethrown, so the exception leaves Update instead
                        // of the game running without a Level.
                        mainGame.Initialize();
                        this.Components.Add(mainGame);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("COMPONENT ADDITION FAILED!");
                        Trace.WriteLine(ex.Message);
                        throw;
                    }
                    Trace.WriteLine("Component ADDED!");
                    mainGameLoaded = true;
                }
                else
                {
                    // Reached when mainGameLoaded is still true; the new Level is then configured
                    // below but not added to Components.
                    Trace.WriteLine("mainGame already on component stack!");
                }

                //Because 1P-1V and 1P-2V work different:
                mainGame.viewPort = defaultViewport;
                // The one-player Level uses the full-screen viewport and the menu's active
                // controller.
                mainGame.p1Controller = mainPlayerController;

                //Sets draw order, enabled, Visible:
                mainGame.DrawOrder = 110;
                // DrawOrder 110 is above the menu's 100, so the Level draws after the menu.
                mainGame.Enabled = true;
                mainGame.Visible = true;
                mainGame.viewPort = defaultViewport;
                Trace.WriteLine("Pre-game mainGame variable config complete");

                //Anything that needs to be passed specifically after the configs:
                mainGame.setNumberOfPlayers(1,mainMenu.selectedLevel);
                Trace.WriteLine("Player count passed to mainGame");

                mainMenu.windingDown = false;

                //Sets flags
                mainMenu.selectionMade = false;
                // selectionMade was cleared just above, so this block runs once per selection;
                // mainGameRunning arms the teardown check.
                mainGameRunning = true;
                Trace.WriteLine("mainGame set to RUNNING!");

            }

            //2-Player-Mode:
            if (mainMenu.selectionMade == true && mainMenu.selectedMode == 1)
            {

                //Disables Rendering of the Main Menu but allows Player Ready Check to stay alive
                mainMenu.Enabled = false;
                // Mode 1, two players, follows mode 0 but passes both controllers.
                mainMenu.Visible = false;

                //Instantiations/configurations here:
                //Arguments: None (Single/Multiplayer determined within until utilization)
                mainGame = new Level(this);

                //Load mainGame only once:
                if (mainGameLoaded != true)
                {
                    this.Components.Add(mainGame);
                    mainGameLoaded = true;
                }

                mainGame.DrawOrder = 110;
                mainGame.Enabled = true;
                mainGame.Visible = true;
                mainGame.viewPort = defaultViewport;

                //Because 1P-1V and 1P-2V work different:
                mainGame.p1Controller = mainPlayerController;
                mainGame.p2Controller = secondPlayerController;

                // Level 0 is passed here rather than the menu's selected level.
                mainGame.setNumberOfPlayers(2,0);

                mainMenu.windingDown = false;

                //Sets flags
                mainMenu.selectionMade = false;
                mainGameRunning = true;

            }

            //Fallback if highscore fails to load:
            if (mainMenu != null && mainMenu.Enabled == true && mainMenu.Visible == true && retryStorage == true)
            {
                // Runs only while the menu is enabled and visible; clearing the flag means one
                // reselect per time retryStorage is set.
                Storage.Instance.ReselectStorage();
                retryStorage = false;
            }

            if (mainMenu.selectionMade == true && mainMenu.selectedMode == 4)
            {
                // Mode 4 ends the game.
                Exit();
            }

            //Updating:
            oldControllerFound = mainMenu.controllerFound;
            // Both previous-frame values are recorded last, after every block above has compared
            // against the old ones.
            oldTrialMode = Guide.IsTrialMode;
        }

        protected override void Draw(GameTime gameTime)
        {
            // base.Draw then draws visible components in DrawOrder over the black.
            GraphicsDevice.Clear(Color.Black);

            base.Draw(gameTime);
        }
	}
}
