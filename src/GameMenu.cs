/*
 * Runs the game's main menu as a drawable component in three phases: a timed splash fade, a 3D
 * scene built from level 99's map while it waits for a pad to press Start, and the menu proper.
 * The menu proper is a horizontal carousel of five tiles with a video screen, a colour-cycling
 * border and optional close-up screens. Update moves the flags and counters forward: splash fade,
 * active player and second player, edge-detected button presses, carousel targets, level picker
 * and the wind-down that ends in selectionMade. Draw reads the same flags. It first renders the
 * crossfading floor and any score or message screen into off-screen render targets, then draws the
 * scene and one sprite overlay on top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Highscores2;

namespace BlazingBalls
{
    /// <summary>
    /// The game's main menu
    /// </summary>
    public class GameMenu : DrawableGameComponent
    {
        #region Declarations...

        /// <summary>
        /// Becomes true once a chosen action's wind-down has lasted longer than menuDismissTime;
        /// nothing in this class sets it back to false.
        /// </summary>
        public bool selectionMade = false;

        //Controller/player settings & variables...
        public bool profileFound = false, saveDeviceSet = false, windingDown = false, controllerFound = false;
        /// <summary>
        /// activePlayer is the pad that pressed Start first and is the only pad read for menu
        /// navigation; player2 is a different pad that pressed Start later.
        /// </summary>
        public PlayerIndex activePlayer, player2;
        /// <summary>
        /// player2Found unlocks the 2 Player tile (index 1) in navigation and drawing;
        /// selectingLevel switches Update from carousel input to the level picker's input.
        /// </summary>
        public bool player2Found, selectingLevel;
        /// <summary>
        /// currentDisplayedLevel is the zero-based level shown in the picker, 0 to 19;
        /// selectedLevel only takes its value when A confirms the choice.
        /// </summary>
        public int selectedLevel, currentDisplayedLevel;

        /// <summary>
        /// Each picture and tag starts as a numbered controller image and label, and is replaced by
        /// the gamer picture and gamertag when a signed-in gamer owns that pad.
        /// </summary>
        public Texture2D player1Pic, player2Pic;
        Texture2D checkers, scoreMask;
        public string player1Tag, player2Tag;

        //Menu positions, colours, etc...
        public int selectedMode, currentMenuItem = 0;
        /// <summary>
        /// Eased a little towards borderPresetColours[targetColour] on every update; it tints the
        /// floor crossfade, score text, arrows and the bar behind the player names, and Draw halves
        /// it briefly while tinting the score backdrops.
        /// </summary>
        public Color borderColour;
        /// <summary>
        /// menuDismissTime is the 700 ms wind-down length; Update compares DateTime.Now with
        /// menuDismissStarted plus this span to decide when selectionMade is set.
        /// </summary>
        TimeSpan menuDismissTime;
        DateTime menuDismissStarted;

        //For 3D loading and viewing...
        LevelData levelData;
        /// <summary>
        /// Rebuilt every update from camPosition, so moving camPosition is enough to move the view.
        /// </summary>
        PlayerCam camera;
        Plane roadPlane;
        
        #region Declare models/textures to load...

        /// <summary>
        /// Models drawn through DrawBasicEffectModel, which rewrites their BasicEffect settings on
        /// each call.
        /// </summary>
        Model standardBlock, backdropTile, standardSphere, screenArch, vidScreen;

        /// <summary>
        /// blockColours follows the letter order of blockMap, two textures per colour, DARK then
        /// LIGHT.
        /// </summary>
        Texture2D[] blockColours, ballTextures, backdropTextures;

        #endregion

        #region Declare shaders, post-processing vars...

        /// <summary>
        /// Time of the next random camera jitter; setting it to DateTime.Now forces a jitter on the
        /// next update outside close-up.
        /// </summary>
        DateTime nextCameraShift;
        //Shaders... Because graphics are cool.
        Effect crossFade, ripple;
        /// <summary>
        /// Render targets for the crossfaded floor (512x512) and for the score and message screen
        /// (640x360); Draw assigns them to floorTexture and highScoresTexture so models can use
        /// them as textures.
        /// </summary>
        RenderTarget2D floorRenderTarget, highScoresRenderTarget; //Use RenderTarget for the floor (big texture) and small objects
        Texture2D floorTexture;                                   //for texture building.
        /// <summary>
        /// currentFloorImage and nextFloorImage index backdropTextures and stay one apart, modulo
        /// its length; colourSwitch counts updates towards the next border colour preset,
        /// targetColour picks that preset.
        /// </summary>
        int currentFloorImage = 0, nextFloorImage = 1, colourSwitch = 0, targetColour = 0;
        /// <summary>
        /// crossfadeAmount runs from 0 to just over 1 between floor image swaps; rippleTimer only
        /// grows and drives the ripple shader's time input.
        /// </summary>
        float crossfadeAmount = 0, rippleTimer = 0f;
        /// <summary>
        /// The seven presets the border cycles through; targetColour wraps from 6 back to 0.
        /// </summary>
        Color[] borderPresetColours = new Color[7];

        #endregion

        #region Pixel art, fonts, strings, effects...

        //A multitude of cool stuff we use...
        SpriteBatch spriteBatch;
        /// <summary>
        /// Three fonts; mediumFont's height of "W" also sets the score scroll distance and the
        /// header mask height.
        /// </summary>
        SpriteFont largeFont, mediumFont, smallFont;
        BasicEffect basicEffect;
        Vector2 menuTileOffset;
        /// <summary>
        /// A block character's position in this string indexes blockColours, so an uppercase letter
        /// picks the DARK texture and the lowercase one the LIGHT texture, for example W gives 0
        /// and w gives 1; characters not in the string give -1 and are not drawn.
        /// </summary>
        string blockMap = "WwRrYyGgCcBbPp";
        ContentManager content;
        /// <summary>
        /// Always five tiles in fixed order: 0 one player, 1 two players, 2 instructions, 3 unlock
        /// or more games, 4 exit; the numeric checks in Update and Draw depend on this order.
        /// </summary>
        List<MenuTile> menu = new List<MenuTile>();

        //Textures to load from the pixel asset file...
        Texture2D[] menuTileTextures;   //The titles of each option
        /// <summary>
        /// Base position of tile image i is x = 400 * i, y = 567; menuTileOffset is added when
        /// drawing so the selected tile ends up at x = 440.
        /// </summary>
        Vector2[] menuTilePositions;    //Their position relative to Vector2.zero.
        Texture2D buttonStart, buttonA, buttonB, buttonX, buttonY, buttonLS, defaultScreen, highScoresOverlay,
                  splashScreen, highScoresTexture, controllerSummary, onlineScoresBackdrop, localScoresBackdrop;
        /// <summary>
        /// One screenshot and one display name per level, 20 of each, indexed by
        /// currentDisplayedLevel.
        /// </summary>
        Texture2D[] levelScreenShot;
        string[] levelName;

        #endregion

        //Splash timing and fade control...
        bool splashDone = false;
        /// <summary>
        /// splashFade is both the splash tint brightness and the fade state; splashFadeDelta is
        /// added once per update, first +0.01, then 0 while holding, then -0.02.
        /// </summary>
        float splashFade = 0.0f, splashFadeDelta = 0.01f;
        /// <summary>
        /// Far in the future, so the fade-out cannot begin until the fade-in peaks and replaces it
        /// with a real deadline.
        /// </summary>
        DateTime finishSplash = new DateTime(2099, 12, 12);

        #region Video memory vars...

        /// <summary>
        /// A single player is reused for every clip; Load, Play and IsLooped are changed on it as
        /// the menu state changes.
        /// </summary>
        VideoPlayer vidPlayer;
        Video playingVideo;

        /// <summary>
        /// cameraInCloseUp moves the camera up to the screen and blocks carousel navigation and the
        /// A and X launch actions; showHighScores makes the screen show the score render target.
        /// </summary>
        bool cameraInCloseUp = false, showHighScores = false;

        #endregion

        //MISC GUFF!
        Vector3 camPosition;
        /// <summary>
        /// highScorePosition is the rank index of the top visible row, highScoreShowNumber the
        /// number of rows, scoreScrollPos the current pixel offset of a scroll,
        /// desiredScoreScrollPos its end offset and scoreScrollDirection -1, 0 or 1.
        /// </summary>
        int topStartingLevel = 0, highScorePosition = 0, highScoreShowNumber, highScoreCount = 0, scoreScrollPos = 0, desiredScoreScrollPos = 0, scoreScrollDirection = 0;
        /// <summary>
        /// Update keeps the previous and current state of activePlayer's pad; comparing them turns
        /// a held button into a single press or release event.
        /// </summary>
        GamePadState currentGamePadState, lastGamePadState;
        SoundEffect menuMove, menuMove2, menuSelect, menuCancel;
        Random Rnd = new Random();
        DateTime restartTitleVideo;
        /// <summary>
        /// prevTrialMode starts as true, so in the full version the first update after the splash
        /// sees a change and swaps tile 3 and its texture.
        /// </summary>
        bool prevTrialMode = true, showCantPurchase = false, showingCantPurchase = false;
        Matrix shadow;
        bool showingControls = false;

        /// <summary>
        /// Replaced by the query result each update while scores are shown; rows are read only
        /// below highScoreCount.
        /// </summary>
        Highscore[] scores;
        /// <summary>
        /// Passed as the filter to QueryHighscores and chooses the backdrop: "OL" draws the online
        /// backdrop, "LO" the local one, and X toggles between the two.
        /// </summary>
        string highScoreQueryFilter;

        /// <summary>
        /// True while the title video has stopped and the 20 second wait before replaying it is
        /// running.
        /// </summary>
        bool waitingForVideoRestart = false;

        #endregion

        /// <summary>
        /// Keeps the given ContentManager; every asset in this class, including ones loaded later
        /// in Update, comes through it.
        /// </summary>
        public GameMenu(Game game, ContentManager cont) : base(game) { content = cont; controllerFound = false; }

        #region Initialize

        /// <summary>
        /// Resets counters and flags before LoadContent runs; the level data and score array set
        /// here are used by Draw and Update.
        /// </summary>
        public override void Initialize()
        {
            // 700 ms between confirming an action and selectionMade becoming true.
            menuDismissTime = new TimeSpan(0, 0, 0, 0, 700);
            highScoreQueryFilter = "LO";

            // Sized for 20 levels, matching the LoadContent loop and the picker's 0 to 19 range.
            levelScreenShot = new Texture2D[20];
            levelName = new string[20];
            topStartingLevel = 0;
            currentDisplayedLevel = 0;
            splashFade = 0f;
            splashDone = false;

            levelData = new LevelData();
            // Level 99's map supplies levelMap, floorMap, backdropMap and vidScreenWorld, which
            // Draw uses to build the background scene and place the video screen.
            levelData.SetLevel(99);

            currentFloorImage = 0; nextFloorImage = 1; crossfadeAmount = 0;

            #region Menu diplays/variables...

            borderColour = Color.LightBlue;
            borderPresetColours[0] = Color.White;
            borderPresetColours[1] = Color.Red;
            borderPresetColours[2] = Color.LimeGreen;
            borderPresetColours[3] = Color.SkyBlue;
            borderPresetColours[4] = Color.Yellow;
            borderPresetColours[5] = Color.Purple;
            borderPresetColours[6] = Color.Cyan;
            targetColour = 0;
            colourSwitch = 0;
            // Start 50 units above the origin; later jitters stay within 5 units of this point on
            // each axis.
            camPosition = Vector3.Zero + Vector3.Up * 50;
            // The first random camera jitter comes 15 seconds after the menu is set up.
            nextCameraShift = DateTime.Now + new TimeSpan(0, 0, 15);

            #endregion

            #region Set score menu to include level values & initial values...

            // One hundred empty slots until the first query; Draw reads them only when
            // highScoreCount is above zero.
            scores = new Highscore[100];

            highScorePosition = 0;
            // Seven rows are visible; Draw also fills one row above and one below so that rows
            // scroll in and out smoothly.
            highScoreShowNumber = 7;

            #endregion

            base.Initialize();
        }

        #endregion

        #region Get RGB of target colour with a small percentage of current colour

        /// <summary>
        /// Moves each channel 1/50 of the way towards the target. The byte difference is an int, so
        /// the division truncates: red 100 towards 255 gives 155 / 50 = 3, so 103. Once a channel
        /// is within 49 of its target its step is 0, so it stops short of the target rather than
        /// meeting it.
        /// </summary>
        Color InterpolateColour(Color current, Color target)
        {
            float red = current.R + (target.R - current.R) / 50;
            float green = current.G + (target.G - current.G) / 50;
            float blue = current.B + (target.B - current.B) / 50;
            float alpha = current.A + (target.A - current.A) / 50;

            Color newCurrent = new Color((byte)red, (byte)green, (byte)blue, (byte)alpha);

            return newCurrent;
        }

        #endregion

        #region Get local position of target colour with a small percentage of current position

        /// <summary>
        /// Moves a tenth of the remaining distance on each call, so motion slows as it gets closer.
        /// Example: from x 440 to a target of 40, calls give 400, then 364, then 331.6, and x only
        /// gets near 40 without ever landing on it exactly.
        /// </summary>
        public Vector2 InterpolatePosition(Vector2 current, Vector2 target)
        {
            float x = current.X + (target.X - current.X) / 10.0f;
            float y = current.Y + (target.Y - current.Y) / 10.0f;

            Vector2 newPosition = new Vector2(x, y);

            return newPosition;
        }

        #endregion

        #region LoadContent

        /// <summary>
        /// Needs a live GraphicsDevice for the effect, sprite batch, textures and render targets,
        /// so it runs after Initialize; it also fills the five menu tiles that Update indexes.
        /// </summary>
        protected override void LoadContent()
        {
            #region Set up engine core...

            #region Matrix Calculations + DirectionalLight...

            basicEffect = new BasicEffect(GraphicsDevice);
            basicEffect.PreferPerPixelLighting = true;

            // A plane through the origin whose normal points down.
            roadPlane = new Plane(Vector3.Down, 0);
            // The camera begins at the same point as camPosition and looks along Forward, so the
            // first update does not jump the view.
            camera = new PlayerCam(GraphicsDevice.Viewport.AspectRatio, Vector3.Zero + Vector3.Up * 50, Vector3.Forward * 1200);
            shadow = Matrix.CreateShadow(Vector3.Down, roadPlane);

            #endregion

            selectedLevel = 0;

            #region Font load...

            spriteBatch = new SpriteBatch(GraphicsDevice);
            largeFont = content.Load<SpriteFont>("GameMenu\\largeFont");
            mediumFont = content.Load<SpriteFont>("GameMenu\\mediumFont");
            smallFont = content.Load<SpriteFont>("GameMenu\\smallFont");

            #endregion

            #region Load menu textures...

            buttonStart = content.Load<Texture2D>("GameMenu\\buttonStart");
            scoreMask = content.Load<Texture2D>("LevelAssets\\scoreroller");
            buttonA = content.Load<Texture2D>("GameMenu\\buttonA");
            buttonB = content.Load<Texture2D>("GameMenu\\buttonB");
            buttonX = content.Load<Texture2D>("GameMenu\\buttonX");
            buttonY = content.Load<Texture2D>("GameMenu\\buttonY");
            buttonLS = content.Load<Texture2D>("GameMenu\\buttonLS");
            splashScreen = content.Load<Texture2D>("GameMenu\\VelteroGames");
            defaultScreen = content.Load<Texture2D>("GameMenu\\ScreenDefault");
            highScoresOverlay = content.Load<Texture2D>("GameMenu\\HighScoresScreenLayer");
            controllerSummary = content.Load<Texture2D>("GameMenu\\BBXEController");
            onlineScoresBackdrop = content.Load<Texture2D>("GameMenu\\OnlineScoresBackdrop");
            localScoresBackdrop = content.Load<Texture2D>("GameMenu\\LocalScoresBackdrop");

            #region Load level preview images, screenshots...

            // Loads level1Sshot to level20Sshot into slots 0 to 19 and names each slot with its
            // one-based number.
            for (int i = 0; i < 20; i++)
            {
                //Get a string formatted to the level preview file name...
                int displayLevel = i + 1;
                string fileName = "GameMenu\\level" + displayLevel.ToString().Trim() + "Sshot";
                levelScreenShot[i] = content.Load<Texture2D>(fileName);

                //Set the level name
                displayLevel = i + 1;
                levelName[i] = "Level " + displayLevel.ToString().Trim();
            }

            #endregion

            #region Load menu sounds...

            menuMove = content.Load<SoundEffect>("GameMenu\\MenuNavDown");
            menuMove2 = content.Load<SoundEffect>("GameMenu\\MenuNavDown");
            menuSelect = content.Load<SoundEffect>("GameMenu\\MenuNavSelect");
            menuCancel = content.Load<SoundEffect>("GameMenu\\MenuNavCancel");

            #endregion

            #region Set up the selectable items...

            // Tiles 0, 1 and 2 come first; tile 3 depends on trial mode just below, and exit is
            // added last so it lands at index 4.
            menu.Add(new MenuTile(new Vector2(170, 120), new Vector2(120, 120), new Vector2(9200, 120), new Vector2(-500, 120), "1 Player", "Play a game with one player", Color.LightGreen, Color.Red, "Start", "", "Select Level", ""));
            menu.Add(new MenuTile(new Vector2(170, 170), new Vector2(120, 170), new Vector2(1900, 170), new Vector2(-500, 170), "2 Player", "Play a game with two players", Color.LightGreen, Color.Red, "Start", "", "", ""));
            menu.Add(new MenuTile(new Vector2(170, 220), new Vector2(120, 220), new Vector2(1900, 220), new Vector2(-500, 220), "Instructions", "See gameplay instructions", Color.LightGreen, Color.Red, "View Instructions", "", "Controls", ""));

            // Trial mode decides what tile 3 offers; Update replaces this tile whenever trial
            // state changes later.
            if (Guide.IsTrialMode)
            {
                menu.Add(new MenuTile(new Vector2(170, 270), new Vector2(120, 270), new Vector2(1900, 270), new Vector2(-500, 270), "UNLOCK", "Unlock the full version", Color.LightGreen, Color.Red, "Unlock", "", "", ""));
            }
            else
            {
                menu.Add(new MenuTile(new Vector2(170, 270), new Vector2(120, 270), new Vector2(1900, 270), new Vector2(-500, 270), "More games", "See more VelteRo Games titles", Color.LightGreen, Color.Red, "View Scores", "", "", ""));
            }
            menu.Add(new MenuTile(new Vector2(170, 320), new Vector2(120, 320), new Vector2(1900, 320), new Vector2(-500, 320), "Exit", "Exit the game", Color.LightGreen, Color.Red, "Exit Game", "", "", ""));

            #endregion

            #region Set up render targets for high quality text renders and floor (transition) image...

            // These textures are placeholders at back-buffer size; Draw replaces them with the
            // render targets after rendering into them.
            floorTexture = new Texture2D(GraphicsDevice,
            GraphicsDevice.PresentationParameters.BackBufferWidth,
            GraphicsDevice.PresentationParameters.BackBufferHeight);

            highScoresTexture = new Texture2D(GraphicsDevice,
            GraphicsDevice.PresentationParameters.BackBufferWidth,
            GraphicsDevice.PresentationParameters.BackBufferHeight);

            // Both targets use the display format with a depth-stencil buffer; the floor target is
            // square because it is used as a tiled floor texture, the score target is 16:9 for the
            // video screen model.
            floorRenderTarget = new RenderTarget2D(GraphicsDevice, 512, 512, false, GraphicsDevice.DisplayMode.Format, DepthFormat.Depth24Stencil8);
            highScoresRenderTarget = new RenderTarget2D(GraphicsDevice, 640, 360, false, GraphicsDevice.DisplayMode.Format, DepthFormat.Depth24Stencil8);

            #endregion

            #endregion

            #endregion

            #region Load textures for levels: Block colours, ending blocks, floor tiles...

            // Fourteen textures in blockMap order, a DARK and a LIGHT one for each of the seven
            // colours.
            blockColours = new Texture2D[14];

            blockColours[0] = content.Load<Texture2D>("LevelAssets\\WhiteDARK");
            blockColours[1] = content.Load<Texture2D>("LevelAssets\\WhiteLIGHT");
            blockColours[2] = content.Load<Texture2D>("LevelAssets\\RedDARK");
            blockColours[3] = content.Load<Texture2D>("LevelAssets\\RedLIGHT");
            blockColours[4] = content.Load<Texture2D>("LevelAssets\\YellowDARK");
            blockColours[5] = content.Load<Texture2D>("LevelAssets\\YellowLIGHT");
            blockColours[6] = content.Load<Texture2D>("LevelAssets\\GreenDARK");
            blockColours[7] = content.Load<Texture2D>("LevelAssets\\GreenLIGHT");
            blockColours[8] = content.Load<Texture2D>("LevelAssets\\CyanDARK");
            blockColours[9] = content.Load<Texture2D>("LevelAssets\\CyanLIGHT");
            blockColours[10] = content.Load<Texture2D>("LevelAssets\\BlueDARK");
            blockColours[11] = content.Load<Texture2D>("LevelAssets\\BlueLIGHT");
            blockColours[12] = content.Load<Texture2D>("LevelAssets\\PurpleDARK");
            blockColours[13] = content.Load<Texture2D>("LevelAssets\\PurpleLIGHT");

            ballTextures = new Texture2D[5];

            ballTextures[0] = content.Load<Texture2D>("LevelAssets\\venus");
            ballTextures[1] = content.Load<Texture2D>("LevelAssets\\earth");
            ballTextures[2] = content.Load<Texture2D>("LevelAssets\\moon");
            ballTextures[3] = content.Load<Texture2D>("LevelAssets\\ballTexture");
            ballTextures[4] = content.Load<Texture2D>("LevelAssets\\jupiter");

            // Eight floor tiles; the crossfade in Draw cycles through them in order and wraps back
            // to index 0.
            backdropTextures = new Texture2D[8];

            backdropTextures[0] = content.Load<Texture2D>("LevelAssets\\FloorTextures\\floortile1");
            backdropTextures[1] = content.Load<Texture2D>("LevelAssets\\FloorTextures\\floortile2");
            backdropTextures[2] = content.Load<Texture2D>("LevelAssets\\FloorTextures\\floortile3");
            backdropTextures[3] = content.Load<Texture2D>("LevelAssets\\FloorTextures\\floortile4");
            backdropTextures[4] = content.Load<Texture2D>("LevelAssets\\FloorTextures\\floortile5");
            backdropTextures[5] = content.Load<Texture2D>("LevelAssets\\FloorTextures\\floortile6");
            backdropTextures[6] = content.Load<Texture2D>("LevelAssets\\FloorTextures\\floortile7");
            backdropTextures[7] = content.Load<Texture2D>("LevelAssets\\FloorTextures\\floortile8");

            #endregion

            #region Load images for menu items...

            // Index 3 starts as the unlock image; Update loads a different image into the same
            // slot when the game is not in trial mode.
            menuTileTextures = new Texture2D[5];

            menuTileTextures[0] = content.Load<Texture2D>("GameMenu\\1pmenutile");
            menuTileTextures[1] = content.Load<Texture2D>("GameMenu\\2pmenutile");
            menuTileTextures[2] = content.Load<Texture2D>("GameMenu\\helpmenutile");
            menuTileTextures[3] = content.Load<Texture2D>("GameMenu\\unlockgamemenutile");
            menuTileTextures[4] = content.Load<Texture2D>("GameMenu\\exitmenutile");

            // Five base positions, 400 pixels apart, on one row at y = 567.
            menuTilePositions = new Vector2[5];
            for (int i = 0; i < 5; i++)
                menuTilePositions[i] = new Vector2(400 * i, 567);

            // 440 is the offset Update aims at when tile 0 is selected, so the carousel starts at
            // rest.
            menuTileOffset = new Vector2(440, 0);

            #endregion

            #region Load 3D models...

            standardBlock = content.Load<Model>("LevelAssets\\distantBlock");
            backdropTile = content.Load<Model>("LevelAssets\\floorplane");
            standardSphere = content.Load<Model>("LevelAssets\\standardSphere");
            screenArch = content.Load<Model>("GameMenu\\menuArch");
            vidScreen = content.Load<Model>("LevelAssets\\VidScreen");

            #endregion

            #region Set up shaders...

            crossFade = content.Load<Effect>(@"Shaders\CrossFade");
            ripple = content.Load<Effect>(@"Shaders\PostProcessRipple");

            #endregion

            #region Set up menu video screen...

            // Not looped, so the title clip stops by itself and the 20 second restart timer in
            // Update can start.
            vidPlayer = new VideoPlayer();
            vidPlayer.IsLooped = false;

            #endregion

            base.LoadContent();
        }

        #endregion

        #region Update

        #region Check if a player can buy content...

        //Check if player can buy content from Xbox Live
        public static bool CanPlayerBuyGame(PlayerIndex player)
        {
            //Find the current SignedInGamer based on the specified PlayerIndex
            SignedInGamer gamer = Gamer.SignedInGamers[player];

            //If gamer is null, then return false
            if (gamer == null) { return false; }

            //If the signed in gamer isn't connected to Live, then return false
            if (gamer.IsSignedInToLive == false) { return false; }

            //If the gamer has privilege to buy content
            return gamer.Privileges.AllowPurchaseContent;
        }

        #endregion

        /// <summary>
        /// Runs on every frame. The splash runs until splashDone, then camera, colour, trial
        /// checks, pad claiming and input handling follow in that order, so the flags an input
        /// branch reads are those set earlier in the same update.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            #region Initial splash-screen setup...

            // The splash gets brighter by 0.01 per update until it is above 0.75, holds for 5
            // seconds, then dims by 0.02 per update and hands over to the title video once it
            // drops below 0.
            if (!splashDone)
            { 
                // After about 76 updates the fade passes 0.75; clamping it to exactly 0.75 makes
                // this check false on the next update, so the 5 second deadline is set only once.
                if (splashFade > 0.75f)
                {
                    splashFadeDelta = 0.0f;
                    splashFade = 0.75f;
                    finishSplash = DateTime.Now + new TimeSpan(0, 0, 5);
                }

                // With the deadline from the peak passed, the delta turns negative; it stays that
                // way because the deadline stays in the past.
                if (finishSplash < DateTime.Now)
                {
                    splashFadeDelta = -0.02f;
                }

                // While the delta is 0 during the hold, the value is left at 0.75.
                if (splashFadeDelta != 0) splashFade += splashFadeDelta;

                // Needs both a negative delta and a value below 0, so the starting value of 0 does
                // not end the splash at once; from 0.75 it takes about 38 updates to get there.
                if (splashFadeDelta < 0 && splashFade < 0)
                {
                    playingVideo = content.Load<Video>("GameMenu\\BBXETitleEncd");
                    vidPlayer.Volume = 0.5f;
                    vidPlayer.Play(playingVideo);

                    splashDone = true;
                }
            }

            #endregion

            #region Menu update: Camera, menu items
            // Everything below needs the splash to have ended, because the title video and the
            // scene start there.
            if (splashDone)
            {
                // Runs first so the camera follows any camPosition change made on the previous
                // update.
                camera.Update(camPosition, 90, true, 0);

                // Close-up holds the camera at a fixed point near the screen for as long as the
                // flag stays set.
                if(cameraInCloseUp)
                {
                    camPosition = Vector3.Forward * 250 + Vector3.Up * 50;

                    // The close-up ends on its own when a non-looping video such as the tutorial
                    // finishes, but not while the score list or the controls are open.
                    if (vidPlayer.State == MediaState.Stopped && !showHighScores && !showingControls) cameraInCloseUp = false;
                }

                #region Cycle (through preset) menu colours...

                // Every 15 seconds, outside close-up, the camera jumps to a new random point near
                // its base position.
                if (nextCameraShift < DateTime.Now && !cameraInCloseUp)
                {
                    nextCameraShift = DateTime.Now + new TimeSpan(0, 0, 15);

                    Random Rnd = new Random();
                    // Each axis gets a random offset from -5 to +5 around (0, 50, 0).
                    camPosition = new Vector3((float)(Rnd.NextDouble() * 10) - 5, (float)(Rnd.NextDouble() * 10) - 5, (float)(Rnd.NextDouble() * 10) - 5) + Vector3.Up * 50;
                }

                // One easing step per update; see InterpolateColour for the step size.
                borderColour = InterpolateColour(borderColour, borderPresetColours[targetColour]);

                // After 151 updates on one preset, the target moves to the next of the seven and
                // wraps after index 6.
                colourSwitch++;
                if(colourSwitch > 150)
                {
                    targetColour++;

                    if(targetColour > 6)
                        targetColour = 0;

                    colourSwitch = 0;
                }

                #endregion

                #region Check any change to trial mode status...

                // Trial state can change while the menu is open; tile 3 is rebuilt only when the
                // value differs from the previous update.
                if(Guide.IsTrialMode != prevTrialMode)
                {
                    if (Guide.IsTrialMode)
                    {
                        menu[3] = new MenuTile(new Vector2(170, 270), new Vector2(120, 270), new Vector2(1900, 270), new Vector2(-500, 270), "UNLOCK", "Unlock the full version", Color.LightGreen, Color.Red, "Unlock", "", "", "");
                    }
                    else
                    {
                        menu[3] = new MenuTile(new Vector2(170, 270), new Vector2(120, 270), new Vector2(1900, 270), new Vector2(-500, 270), "More games", "See more VelteRo Games titles", Color.LightGreen, Color.Red, "View Scores", "", "", "");
                        // In the full version tile 3's image is also replaced so the picture
                        // matches the new tile text.
                        menuTileTextures[3] = content.Load<Texture2D>("GameMenu\\othergamesmenutile");
                    }
                }

                // Saved every update so the swap above happens only on the update where the state
                // changes.
                prevTrialMode = Guide.IsTrialMode;

                #endregion

                //Handle initial player connection to game...
                if (!controllerFound)
                {
                    #region Resume playing intro video if menu timeout...

                    // Until a pad claims the menu, a stopped title video starts a 20 second wait
                    // and is then replayed, so the idle screen loops with gaps between plays.
                    if (vidPlayer.State == MediaState.Stopped && !waitingForVideoRestart)
                    {
                        waitingForVideoRestart = true;
                        restartTitleVideo = DateTime.Now + TimeSpan.FromSeconds(20);
                    }
                    
                    if(waitingForVideoRestart && restartTitleVideo < DateTime.Now)
                    {
                        //Greeting video...
                        vidPlayer.Play(playingVideo);

                        waitingForVideoRestart = false;
                    }

                    #endregion

                    #region Check for any player wanting to play Blazing Balls...

                    // All four pads are read because any of them may claim the menu.
                    GamePadState[] gamePadState = {
                          GamePad.GetState(PlayerIndex.One),
                          GamePad.GetState(PlayerIndex.Two),
                          GamePad.GetState(PlayerIndex.Three),
                          GamePad.GetState(PlayerIndex.Four)
                    };
                    GamePadCapabilities[] gamePadCaps = {
                          GamePad.GetCapabilities(PlayerIndex.One),
                          GamePad.GetCapabilities(PlayerIndex.Two),
                          GamePad.GetCapabilities(PlayerIndex.Three),
                          GamePad.GetCapabilities(PlayerIndex.Four)
                    };

                    #region Player1...

                    // A pad counts only if it is connected, is a standard gamepad and has Start
                    // held; the four checks run in order, so if two pads hold Start in the same
                    // update the higher index ends up as activePlayer. The select sound plays only
                    // when a signed-in gamer owns the pad.
                    if (gamePadState[0].IsConnected && gamePadCaps[0].GamePadType == GamePadType.GamePad && gamePadState[0].IsButtonDown(Buttons.Start))
                    {
                        activePlayer = PlayerIndex.One;
                        controllerFound = true;
                        player1Pic = content.Load<Texture2D>("ctrl1");
                        player1Tag = "Controller 1";

                        // Links the signed-in gamer on this pad, if there is one, as player one's
                        // profile and replaces the placeholder picture and tag with the gamer's
                        // own.
                        foreach (SignedInGamer gamer in Gamer.SignedInGamers)
                        {
                            if (gamer.PlayerIndex == PlayerIndex.One)
                            {
                                BlazingBalls.gamer1Profile = gamer;
                                player1Pic = gamer.GetProfile().GamerPicture;
                                player1Tag = gamer.Gamertag;
                                SoundEffectInstance menuItemPlayed = menuSelect.CreateInstance();
                                menuItemPlayed.Play();
                            }
                        }
                    }

                    #endregion

                    #region Player2...

                    if (gamePadState[1].IsConnected && gamePadCaps[1].GamePadType == GamePadType.GamePad && gamePadState[1].IsButtonDown(Buttons.Start))
                    {
                        activePlayer = PlayerIndex.Two;
                        controllerFound = true;
                        player1Pic = content.Load<Texture2D>("ctrl2");
                        player1Tag = "Controller 2";

                        foreach (SignedInGamer gamer in Gamer.SignedInGamers)
                        {
                            if (gamer.PlayerIndex == PlayerIndex.Two)
                            {
                                BlazingBalls.gamer1Profile = gamer;
                                player1Pic = gamer.GetProfile().GamerPicture;
                                player1Tag = gamer.Gamertag;
                                SoundEffectInstance menuItemPlayed = menuSelect.CreateInstance();
                                menuItemPlayed.Play();
                            }
                        }
                    }

                    #endregion

                    #region Player3...

                    if (gamePadState[2].IsConnected && gamePadCaps[2].GamePadType == GamePadType.GamePad && gamePadState[2].IsButtonDown(Buttons.Start))
                    {
                        activePlayer = PlayerIndex.Three;
                        controllerFound = true;
                        player1Pic = content.Load<Texture2D>("ctrl3");
                        player1Tag = "Controller 3";

                        foreach (SignedInGamer gamer in Gamer.SignedInGamers)
                        {
                            if (gamer.PlayerIndex == PlayerIndex.Three)
                            {
                                BlazingBalls.gamer1Profile = gamer;
                                player1Pic = gamer.GetProfile().GamerPicture;
                                player1Tag = gamer.Gamertag;
                                SoundEffectInstance menuItemPlayed = menuSelect.CreateInstance();
                                menuItemPlayed.Play();
                            }
                        }
                    }

                    #endregion

                    #region Player4...

                    if (gamePadState[3].IsConnected && gamePadCaps[3].GamePadType == GamePadType.GamePad && gamePadState[3].IsButtonDown(Buttons.Start))
                    {
                        activePlayer = PlayerIndex.Four;
                        controllerFound = true;
                        player1Pic = content.Load<Texture2D>("ctrl4");
                        player1Tag = "Controller 4";

                        foreach (SignedInGamer gamer in Gamer.SignedInGamers)
                        {
                            if (gamer.PlayerIndex == PlayerIndex.Four)
                            {
                                BlazingBalls.gamer1Profile = gamer;
                                player1Pic = gamer.GetProfile().GamerPicture;
                                player1Tag = gamer.Gamertag;
                                SoundEffectInstance menuItemPlayed = menuSelect.CreateInstance();
                                menuItemPlayed.Play();
                            }
                        }
                    }

                    #endregion

                    // Runs once, on the update a pad claims the menu; after that this whole block
                    // is skipped. It swaps the title clip for the looping one-player clip and
                    // starts the menu music.
                    if (controllerFound)
                    {
                        vidPlayer.Stop();
                        playingVideo = content.Load<Video>("GameMenu\\BB1player");
                        vidPlayer.IsLooped = true;
                        vidPlayer.Play(playingVideo);
                        BlazingBalls.soundEngine.PlayMenuMusic();
                    }

                    #endregion
                }

                #region Check for player 2 wanting to play Blazing Balls (After menu start)...

                // Keeps checking every update, from the same update the first pad is claimed,
                // until another pad presses Start.
                if (controllerFound && !player2Found)
                {
                    #region Check for any player wanting to play Blazing Balls...

                    GamePadState[] gamePadState = {
                          GamePad.GetState(PlayerIndex.One),
                          GamePad.GetState(PlayerIndex.Two),
                          GamePad.GetState(PlayerIndex.Three),
                          GamePad.GetState(PlayerIndex.Four)
                    };
                    GamePadCapabilities[] gamePadCaps = {
                          GamePad.GetCapabilities(PlayerIndex.One),
                          GamePad.GetCapabilities(PlayerIndex.Two),
                          GamePad.GetCapabilities(PlayerIndex.Three),
                          GamePad.GetCapabilities(PlayerIndex.Four)
                    };

                    #region Player1...

                    // The active player's own pad is excluded, so the pad that claimed the menu
                    // can never also become player two.
                    if (gamePadState[0].IsConnected && gamePadCaps[0].GamePadType == GamePadType.GamePad && activePlayer != PlayerIndex.One && gamePadState[0].IsButtonDown(Buttons.Start))
                    {
                        player2 = PlayerIndex.One;
                        player2Found = true;
                        player2Pic = content.Load<Texture2D>("ctrl1");
                        player2Tag = "Controller 1";

                        foreach (SignedInGamer gamer in Gamer.SignedInGamers)
                        {
                            if (gamer.PlayerIndex == PlayerIndex.One)
                            {
                                // Player two's profile, picture and tag come from a signed-in
                                // gamer on that pad when there is one; unlike player one, no sound
                                // plays.
                                BlazingBalls.gamer2Profile = gamer;
                                player2Pic = gamer.GetProfile().GamerPicture;
                                player2Tag = gamer.Gamertag;
                            }
                        }
                    }

                    #endregion

                    #region Player2...

                    if (gamePadState[1].IsConnected && gamePadCaps[1].GamePadType == GamePadType.GamePad && activePlayer != PlayerIndex.Two && gamePadState[1].IsButtonDown(Buttons.Start))
                    {
                        player2 = PlayerIndex.Two;
                        player2Found = true;
                        player2Pic = content.Load<Texture2D>("ctrl2");
                        player2Tag = "Controller 2";

                        foreach (SignedInGamer gamer in Gamer.SignedInGamers)
                        {
                            if (gamer.PlayerIndex == PlayerIndex.Two)
                            {
                                BlazingBalls.gamer2Profile = gamer;
                                player2Pic = gamer.GetProfile().GamerPicture;
                                player2Tag = gamer.Gamertag;
                            }
                        }
                    }

                    #endregion

                    #region Player3...

                    if (gamePadState[2].IsConnected && gamePadCaps[2].GamePadType == GamePadType.GamePad && activePlayer != PlayerIndex.Three && gamePadState[2].IsButtonDown(Buttons.Start))
                    {
                        player2 = PlayerIndex.Three;
                        player2Found = true;
                        player2Pic = content.Load<Texture2D>("ctrl3");
                        player2Tag = "Controller 3";

                        foreach (SignedInGamer gamer in Gamer.SignedInGamers)
                        {
                            if (gamer.PlayerIndex == PlayerIndex.Three)
                            {
                                BlazingBalls.gamer2Profile = gamer;
                                player2Pic = gamer.GetProfile().GamerPicture;
                                player2Tag = gamer.Gamertag;
                            }
                        }
                    }

                    #endregion

                    #region Player4...

                    if (gamePadState[3].IsConnected && gamePadCaps[3].GamePadType == GamePadType.GamePad && activePlayer != PlayerIndex.Four && gamePadState[3].IsButtonDown(Buttons.Start))
                    {
                        player2 = PlayerIndex.Four;
                        player2Found = true;
                        player2Pic = content.Load<Texture2D>("ctrl4");
                        player2Tag = "Controller 4";

                        foreach (SignedInGamer gamer in Gamer.SignedInGamers)
                        {
                            if (gamer.PlayerIndex == PlayerIndex.Four)
                            {
                                BlazingBalls.gamer2Profile = gamer;
                                player2Pic = gamer.GetProfile().GamerPicture;
                                player2Tag = gamer.Gamertag;
                            }
                        }
                    }

                    #endregion

                    #endregion
                }

                #endregion
                if (controllerFound)
                {
                    // The old state is copied before the new read so that the pair describes this
                    // update's change; on the first update the old state is the default, with
                    // nothing pressed.
                    lastGamePadState = currentGamePadState;
                    currentGamePadState = GamePad.GetState(activePlayer);

                    #region Check if controller 1 is attempting to resolve storage errors...

                    // Releasing Y while storage was declined and no retry is pending asks for a
                    // storage retry through the shared flags.
                    if (currentGamePadState.Buttons.Y == ButtonState.Released)
                    {
                        if (lastGamePadState.Buttons.Y == ButtonState.Pressed)
                        {
                            if (BlazingBalls.userDeclinedStorage && !BlazingBalls.retryStorage)
                            {
                                BlazingBalls.retryStorage = true;
                                BlazingBalls.userDeclinedStorage = false;
                            }
                        }
                    }

                    #endregion

                    // Carousel input and the level picker do not overlap: this block runs only
                    // outside the picker, the picker block further down only inside it.
                    if (!selectingLevel)
                    {
                        #region Navigations to cope with buying game right from menu when in trial mode

                        // While the purchase message is shown, only A and B are handled, and the
                        // carousel below is skipped.
                        if (showingCantPurchase)
                        {
                            // B, acted on when released, closes the message, leaves close-up and
                            // restarts the one-player clip.
                            if (currentGamePadState.IsButtonUp(Buttons.B) && lastGamePadState.IsButtonDown(Buttons.B))
                            {
                                showingCantPurchase = false;
                                showCantPurchase = false;
                                cameraInCloseUp = false;

                                playingVideo = content.Load<Video>("GameMenu\\BB1Player");
                                vidPlayer.Play(playingVideo);

                                // Forces an immediate camera jitter on the next update so the view
                                // moves away from the close-up position.
                                nextCameraShift = DateTime.Now;
                            }

                            if (currentGamePadState.IsButtonUp(Buttons.A) && lastGamePadState.IsButtonDown(Buttons.A))
                            {
                                // Opens the sign-in guide with one pane, online profiles only, so
                                // another profile can be chosen, then closes the message the same
                                // way B does.
                                Guide.ShowSignIn(1, true);
                                showCantPurchase = false;
                                showingCantPurchase = false;
                                cameraInCloseUp = false;

                                playingVideo = content.Load<Video>("GameMenu\\BB1Player");
                                vidPlayer.Play(playingVideo);

                                nextCameraShift = DateTime.Now;
                            }
                        }

                        #endregion

                        else if (!windingDown)
                        {
                            #region Navigate backwards through the menu items...

                            // Left on the stick or D-pad, on the press, moves one tile back;
                            // blocked in close-up so a screen stays open.
                            if (!cameraInCloseUp && ((currentGamePadState.IsButtonDown(Buttons.LeftThumbstickLeft) && lastGamePadState.IsButtonUp(Buttons.LeftThumbstickLeft)) || (currentGamePadState.IsButtonDown(Buttons.DPadLeft) && lastGamePadState.IsButtonUp(Buttons.DPadLeft))))
                            {
                                // Without a second player tile 1 is skipped: from 2 it goes to 1
                                // and then on to 0.
                                currentMenuItem--;
                                if (currentMenuItem == 1 && !player2Found)
                                    currentMenuItem--;

                                // Arriving on tile 1 with a second player switches the screen to
                                // the looping two-player clip.
                                if (currentMenuItem == 1 && player2Found)
                                {
                                    vidPlayer.Stop();
                                    playingVideo = content.Load<Video>("GameMenu\\BB2player");
                                    vidPlayer.IsLooped = true;
                                    vidPlayer.Play(playingVideo);
                                    cameraInCloseUp = false;
                                }

                                // Arriving on tile 0 switches back to the looping one-player clip.
                                if (currentMenuItem == 0)
                                {
                                    vidPlayer.Stop();
                                    playingVideo = content.Load<Video>("GameMenu\\BB1player");
                                    vidPlayer.IsLooped = true;
                                    vidPlayer.Play(playingVideo);
                                    cameraInCloseUp = false;
                                }

                                // Pressing left on tile 0 gives -1, which is clamped back to 0;
                                // the move sound still plays.
                                if (currentMenuItem < 0)
                                    currentMenuItem = 0;

                                SoundEffectInstance menuItemPlayed = menuMove.CreateInstance();
                                menuItemPlayed.Play();

                            }

                            #endregion

                            #region Navigate forwards through the menu items...

                            // Right on the stick or D-pad moves one tile forward under the same
                            // rules; from 0 without a second player it goes 1 and then 2.
                            if (!cameraInCloseUp && ((currentGamePadState.IsButtonDown(Buttons.LeftThumbstickRight) && lastGamePadState.IsButtonUp(Buttons.LeftThumbstickRight)) || (currentGamePadState.IsButtonDown(Buttons.DPadRight) && lastGamePadState.IsButtonUp(Buttons.DPadRight))))
                            {
                                currentMenuItem++;
                                if (currentMenuItem == 1 && !player2Found)
                                    currentMenuItem++;

                                if (currentMenuItem == 1 && player2Found)
                                {
                                    vidPlayer.Stop();
                                    playingVideo = content.Load<Video>("GameMenu\\BB2player");
                                    vidPlayer.IsLooped = true;
                                    vidPlayer.Play(playingVideo);
                                }

                                if (currentMenuItem == 0)
                                {
                                    vidPlayer.Stop();
                                    playingVideo = content.Load<Video>("GameMenu\\BB1player");
                                    vidPlayer.IsLooped = true;
                                    vidPlayer.Play(playingVideo);
                                }

                                // Pressing right on tile 4 gives 5, which equals menu.Count and is
                                // stepped back to 4.
                                if (currentMenuItem >= menu.Count)
                                    currentMenuItem--;

                                SoundEffectInstance menuItemPlayed = menuMove2.CreateInstance();
                                menuItemPlayed.Play();

                            }

                            #endregion

                            #region Scrolling in menus (or choosing start game Y/N)

                            // Score scrolling runs only while the score screen is open. Each step
                            // moves the list by the medium font's line height, one pixel per
                            // update.
                            if (cameraInCloseUp && showHighScores)
                            {
                                // Scrolling down needs more ranks below the visible rows, for
                                // example top index 0 with 7 rows needs more than 7 scores. Stick
                                // direction is read as held, not as a press, so holding it keeps
                                // starting new steps as each one finishes.
                                if (highScorePosition + highScoreShowNumber < highScoreCount && currentGamePadState.IsButtonDown(Buttons.LeftThumbstickDown) &&  scoreScrollDirection == 0)
                                {
                                    scoreScrollDirection = -1;
                                    // Scrolling down moves the rows up, so the goal offset is
                                    // negative; up is the mirror case and needs a top index above
                                    // 0.
                                    desiredScoreScrollPos = -(int)(mediumFont.MeasureString("W").Y);
                                }
                                if (highScorePosition > 0 && currentGamePadState.IsButtonDown(Buttons.LeftThumbstickUp) && scoreScrollDirection == 0)
                                {
                                    scoreScrollDirection = 1;
                                    desiredScoreScrollPos = (int)(mediumFont.MeasureString("W").Y);
                                }

                                // One pixel per update, so a 30 pixel line takes 30 updates.
                                if (scoreScrollPos != desiredScoreScrollPos) scoreScrollPos += scoreScrollDirection;

                                // When the offset reaches its goal the top index moves by one rank
                                // and the offset returns to 0. It also matches on idle updates,
                                // when everything is 0, and then changes nothing.
                                if (scoreScrollPos == desiredScoreScrollPos)
                                {
                                    highScorePosition += -scoreScrollDirection;

                                    scoreScrollDirection = 0;
                                    scoreScrollPos = 0;
                                    desiredScoreScrollPos = 0;
                                }

                                // X, on the press, swaps the score filter, but only when a
                                // signed-in gamer on the active pad has the trade content
                                // privilege.
                                if (currentGamePadState.IsButtonDown(Buttons.X) && lastGamePadState.IsButtonUp(Buttons.X))
                                    if (Gamer.SignedInGamers[activePlayer] != null && Gamer.SignedInGamers[activePlayer].Privileges.AllowTradeContent)
                                    {
                                        // The flag stops the second check from swapping "OL"
                                        // straight back after the first check has just set it.
                                        bool stopCyclingBack = false;
                                        if (highScoreQueryFilter == "LO") { highScoreQueryFilter = "OL"; stopCyclingBack = true; }
                                        if (highScoreQueryFilter == "OL" && !stopCyclingBack) highScoreQueryFilter = "LO";
                                    }
                            }

                            #endregion

                            #region Back from menu video/flow function

                            // B, on release, closes whatever close-up is open; the three checks
                            // are separate, so more than one can act on the same release.
                            if (cameraInCloseUp && currentGamePadState.IsButtonUp(Buttons.B) && lastGamePadState.IsButtonDown(Buttons.B))
                            {
                                // A playing clip, such as the tutorial, is stopped, the one-player
                                // clip is restarted and music goes back to normal volume.
                                if (vidPlayer.State == MediaState.Playing)
                                {
                                    vidPlayer.Stop();
                                    cameraInCloseUp = false;

                                    playingVideo = content.Load<Video>("GameMenu\\BB1Player");
                                    vidPlayer.Play(playingVideo);

                                    nextCameraShift = DateTime.Now;

                                    BlazingBalls.soundEngine.SetVolumeNormal();
                                }

                                if (showingControls)
                                {
                                    cameraInCloseUp = false;
                                    showingControls = false;

                                    playingVideo = content.Load<Video>("GameMenu\\BB1Player");
                                    vidPlayer.Play(playingVideo);

                                    nextCameraShift = DateTime.Now;
                                    BlazingBalls.soundEngine.SetVolumeNormal();
                                }

                                // Closing the score screen also restarts the one-player clip and
                                // forces a camera jitter.
                                if (showHighScores)
                                {
                                    showHighScores = false;
                                    cameraInCloseUp = false;

                                    playingVideo = content.Load<Video>("GameMenu\\BB1Player");
                                    vidPlayer.Play(playingVideo);

                                    nextCameraShift = DateTime.Now;
                                }
                            }

                            #endregion

                            #region Launch game or video/flow function (Current menu item)...

                            // A acts on the release of the button; it is ignored in close-up so it
                            // cannot relaunch while a screen is open.
                            if (!cameraInCloseUp && currentGamePadState.IsButtonUp(Buttons.A) && lastGamePadState.IsButtonDown(Buttons.A))
                            {
                                #region A-button press function...

                                // Tiles 0, 1 and 4 start the wind-down at once; selectedMode takes
                                // the tile index and the carousel begins to animate out.
                                if (currentMenuItem != 2 && currentMenuItem != 3)
                                {
                                    selectedMode = currentMenuItem;
                                    menuDismissStarted = DateTime.Now;
                                    windingDown = true;
                                }

                                // Tile 2 plays the tutorial once without looping and lowers the
                                // music; when it ends, the close-up ends by itself in the check at
                                // the top of this menu block.
                                if (currentMenuItem == 2)
                                {
                                    playingVideo = content.Load<Video>("GameMenu\\BBXETut");
                                    vidPlayer.IsLooped = false;
                                    vidPlayer.Play(playingVideo);

                                    cameraInCloseUp = true;
                                    BlazingBalls.soundEngine.SetVolumeLow();
                                }

                                // In the full version tile 3 opens the score list from the top,
                                // after calling Storage.Instance.KillAnyDupes.
                                if (currentMenuItem == 3 && !Guide.IsTrialMode)
                                {
                                    showHighScores = true;
                                    cameraInCloseUp = true;
                                    highScorePosition = 0;
                                    Highscores2.Storage.Instance.KillAnyDupes();
                                }

                                // In trial mode tile 3 opens the marketplace only when
                                // CanPlayerBuyGame allows it for the active player; otherwise it
                                // shows the message that a different profile is needed.
                                if (currentMenuItem == 3 && Guide.IsTrialMode)
                                {
                                    if (CanPlayerBuyGame(activePlayer))
                                        Guide.ShowMarketplace(activePlayer);
                                    else
                                    {
                                        showCantPurchase = true;
                                        cameraInCloseUp = true;
                                    }
                                }

                                SoundEffectInstance menuItemPlayed = menuSelect.CreateInstance();
                                menuItemPlayed.Play();

                                #endregion
                            }

                            #endregion

                            #region Level select menu (If a 1-player game diplayed on first menu)...

                            // X, on release, acts only on tiles whose buttonXaction label is not
                            // empty, and never in close-up.
                            if (!cameraInCloseUp && menu[currentMenuItem].buttonXaction != "" && currentGamePadState.IsButtonUp(Buttons.X) && lastGamePadState.IsButtonDown(Buttons.X))
                            {
                                #region X-button press function...

                                if (currentMenuItem == 0)
                                {
                                    selectingLevel = true;
                                    // Caps the picker at index 19, so it wraps over the 20 loaded
                                    // screenshots.
                                    topStartingLevel = 19;
                                    SoundEffectInstance menuItemPlayed = menuSelect.CreateInstance();
                                    menuItemPlayed.Play();
                                }
                                // On tile 2, X shows the controller summary on the screen in
                                // close-up.
                                if (currentMenuItem == 2)
                                {
                                    showingControls = true;
                                    cameraInCloseUp = true;
                                    SoundEffectInstance menuItemPlayed = menuSelect.CreateInstance();
                                    menuItemPlayed.Play();
                                }

                                #endregion
                            }

                            #endregion

                            // The target offset puts the selected tile at x = 440: for tile 2 it
                            // is 440 - 800 = -360, and the tile's base x of 800 plus -360 gives
                            // 440.
                            Vector2 newItemPos = new Vector2(440 - (400 * currentMenuItem), 0);
                            menuTileOffset = InterpolatePosition(menuTileOffset, newItemPos);
                        }

                        #region Update and move all our "Material Carousel" items...

                        // Sets each tile's target position and colour for MenuTile.Update.
                        // Normally the selected tile gets its active values and the others their
                        // inactive ones; during wind-down the selected tile gets its chosen
                        // position and the others their dismissed position.
                        for (int i = 0; i < menu.Count; i++)
                        {
                            if (!windingDown)
                            {
                                if (i != currentMenuItem)
                                {
                                    menu[i].targetScreenPos = menu[i].inactiveScreenPos;
                                    menu[i].targetColour = menu[i].inactiveColour;
                                }
                                if (i == currentMenuItem)
                                {
                                    menu[i].targetScreenPos = menu[i].activeScreenPos;
                                    menu[i].targetColour = menu[i].activeColour;
                                }
                            }
                            if (windingDown)
                            {
                                if (i != currentMenuItem)
                                {
                                    menu[i].targetScreenPos = menu[i].dismissedScreenPos;
                                    menu[i].targetColour = menu[i].inactiveColour;
                                }
                                if (i == currentMenuItem)
                                {
                                    menu[i].targetScreenPos = menu[i].chosenScreenPos;
                                    menu[i].targetColour = menu[i].activeColour;
                                }
                            }
                        }

                        foreach (MenuTile menuMoving in menu)
                            menuMoving.Update();

                        // The wind-down flag is checked along with the time, so a
                        // menuDismissStarted value left from an earlier selection cannot set
                        // selectionMade.
                        if (DateTime.Now > menuDismissStarted + menuDismissTime && windingDown)
                            selectionMade = true;

                        #endregion
                    }

                    // The scores are queried again on every update while the list is shown, so a
                    // filter change shows up on the next frame.
                    if (showHighScores)
                    {
                        // The count is capped at 100, the size limit given to the query.
                        highScoreCount = Math.Min(Storage.Instance.QueryHighscores(null, highScoreQueryFilter, null, null, 100).Length, 100);
                        scores = Storage.Instance.QueryHighscores(null, highScoreQueryFilter, null, null, 100);
                    }

                    // Picker input acts on the press, not the release. After A confirms, the
                    // wind-down flag skips the carousel's A release check, so the same button
                    // cannot also launch a tile.
                    if (selectingLevel)
                    {
                        #region Navigate forwards through the level items...

                        // Right moves to the next level and wraps from 19 to 0.
                        if ((currentGamePadState.IsButtonDown(Buttons.LeftThumbstickRight) && lastGamePadState.IsButtonUp(Buttons.LeftThumbstickRight)) || (currentGamePadState.IsButtonDown(Buttons.DPadRight) && lastGamePadState.IsButtonUp(Buttons.DPadRight)))
                        {
                            currentDisplayedLevel++;

                            if (currentDisplayedLevel > topStartingLevel)
                                currentDisplayedLevel = 0;

                            SoundEffectInstance menuItemPlayed = menuMove.CreateInstance();
                            menuItemPlayed.Play();

                        }

                        #endregion

                        #region Navigate backwards through the level items...

                        // Left moves to the previous level and wraps from 0 to 19.
                        if ((currentGamePadState.IsButtonDown(Buttons.LeftThumbstickLeft) && lastGamePadState.IsButtonUp(Buttons.LeftThumbstickLeft)) || (currentGamePadState.IsButtonDown(Buttons.DPadLeft) && lastGamePadState.IsButtonUp(Buttons.DPadLeft)))
                        {
                            currentDisplayedLevel--;

                            if (currentDisplayedLevel < 0)
                                currentDisplayedLevel = topStartingLevel;

                            SoundEffectInstance menuItemPlayed = menuMove2.CreateInstance();
                            menuItemPlayed.Play();

                        }

                        #endregion

                        #region Return to menu if a player decides not to start game...

                        // B leaves the picker and returns to the carousel with the shown level
                        // kept for the next time it opens.
                        if (currentGamePadState.IsButtonDown(Buttons.B) && lastGamePadState.IsButtonUp(Buttons.B))
                        {
                            selectingLevel = false;

                            SoundEffectInstance menuItemPlayed = menuCancel.CreateInstance();
                            menuItemPlayed.Play();
                        }

                        #endregion

                        #region Launch game on A button press here...

                        // A sets selectedLevel from the picker and starts the wind-down. The
                        // picker opens only from tile 0, so selectedMode here is 0.
                        if (currentGamePadState.IsButtonDown(Buttons.A) && lastGamePadState.IsButtonUp(Buttons.A))
                        {
                            selectingLevel = false;
                            selectedLevel = currentDisplayedLevel;

                            selectedMode = currentMenuItem;
                            menuDismissStarted = DateTime.Now;
                            windingDown = true;

                            SoundEffectInstance menuItemPlayed = menuSelect.CreateInstance();
                            menuItemPlayed.Play();
                        }

                        #endregion
                    }
                }
            }

            #endregion

            base.Update(gameTime);
        }

        #endregion

        #region Draw

        #region Helper function to draw shadows...

        void DrawShadow(Model BodyModel, Matrix BodyMatrix, Matrix view, Matrix proj, int playerIndex)
        {
            Matrix[] transforms = new Matrix[BodyModel.Bones.Count];
            BodyModel.CopyAbsoluteBoneTransformsTo(transforms);
            foreach (ModelMesh mesh in BodyModel.Meshes)
            {
                foreach (BasicEffect effect in mesh.Effects)
                {
                    effect.AmbientLightColor = Vector3.Zero;
                    effect.Alpha = 0.65f;

                    effect.DirectionalLight0.Enabled = false;
                    effect.DirectionalLight1.Enabled = false;
                    effect.DirectionalLight2.Enabled = false;

                    effect.World = BodyMatrix * shadow;

                    effect.View = view;
                    effect.Projection = proj;
                }
                mesh.Draw();
            }
        }

        #endregion

        #region Helper function to draw block, floor, sphere models using effects...

        /// <summary>
        /// Draws every mesh of a model with its BasicEffects overwritten. Those effect objects
        /// belong to the model and keep their settings between calls, so lighting, texture and
        /// matrices are set again on each call. That is why the null-texture case must turn
        /// texturing off, or the previous call's texture would show.
        /// </summary>
        void DrawBasicEffectModel(Model BodyModel, Matrix BodyMatrix, Matrix view, Matrix proj, Texture2D tex, int playerIndex)
        {
            Matrix[] transforms = new Matrix[BodyModel.Bones.Count];
            BodyModel.CopyAbsoluteBoneTransformsTo(transforms);
            foreach (ModelMesh mesh in BodyModel.Meshes)
            {
                foreach (BasicEffect effect in mesh.Effects)
                {
                    effect.LightingEnabled = true;

                    #region Lighting...

                    effect.DiffuseColor = new Vector3(1, 1, 1);
                    effect.AmbientLightColor = new Vector3(0.23f, 0.23f, 0.23f);

                    // Direction and distance from a point 50 units above the camera to the model's
                    // position drive the two distance lights below.
                    Vector3 v = BodyMatrix.Translation - (camera.Position + Vector3.Up * 50);
                    float blockDist = v.Length();
                    float blockDistFloor = blockDist;
                    // Brightness falls off with distance and reaches zero at 500 units: at 250
                    // units, 250 / 500 = 0.5, then (1 - 0.5) / 2 = 0.25, so the nearest models get
                    // at most 0.5.
                    blockDist = blockDist / 500;
                    blockDistFloor = blockDistFloor / 700;
                    blockDist = Math.Min(1f, blockDist);
                    blockDistFloor = Math.Min(1f, blockDistFloor);
                    blockDistFloor = 1 - blockDistFloor;
                    blockDist = (1 - blockDist)/2;
                    v.Normalize();

                    // The first two lights shine along the line from the eye point to the model,
                    // so a nearer model is lit more brightly from the viewer's side.
                    effect.DirectionalLight0.Direction = v;
                    effect.DirectionalLight0.DiffuseColor = new Vector3(blockDist, blockDist, blockDist); 
                    effect.DirectionalLight0.Enabled = true;

                    effect.DirectionalLight1.Direction = v;
                    effect.DirectionalLight1.DiffuseColor = Color.GhostWhite.ToVector3() * (blockDist * 1.2f); 
                    effect.DirectionalLight1.Enabled = true;

                    // A fixed grey light along Forward gives every model the same base level of
                    // light.
                    effect.DirectionalLight2.Direction = Vector3.Forward;
                    effect.DirectionalLight2.DiffuseColor = new Vector3(0.4f, 0.4f, 0.4f);
                    effect.DirectionalLight2.Enabled = true;

                    #endregion

                    #region Add texture (if one is provided)...

                    if (tex != null)
                    {
                        effect.TextureEnabled = true;
                        effect.Texture = tex;
                    }
                    if (tex == null)
                    {
                        effect.TextureEnabled = false;
                    }
                    #endregion

                    // The mesh's own bone transform is applied before the model's world matrix.
                    effect.World = transforms[mesh.ParentBone.Index] * BodyMatrix;

                    effect.View = view;
                    effect.Projection = proj;
                }
                mesh.Draw();
            }
        }

        #endregion 

        /// <summary>
        /// Draws in the same phase order as Update. After the splash, the off-screen targets are
        /// filled first, because switching render targets clears the back buffer, and the scene and
        /// sprite overlay are drawn after that.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            #region Initial (Title) splash screen...

            // During the splash only the splash image is drawn, tinted grey by splashFade, so it
            // brightens to 75% and then fades to black.
            if (!splashDone)
            {
                GraphicsDevice.Clear(Color.Black);

                spriteBatch.Begin();

                spriteBatch.Draw(splashScreen, Vector2.Zero, new Color(splashFade, splashFade, splashFade));

                spriteBatch.End();
            }
            #endregion

            if (splashDone)
            {
                #region Render floor target...

                GraphicsDevice.DepthStencilState = DepthStencilState.Default;
                // The floor is built off-screen first so the scene can map it onto the floor tiles
                // as a texture.
                GraphicsDevice.SetRenderTarget(floorRenderTarget);
                GraphicsDevice.Clear(Color.Black);

                // The crossfade shader is passed to the sprite batch, so it blends the drawn
                // texture with ColourMap2 by FadeAmount and tints the result.
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, null, null, null, crossFade);

                crossFade.CurrentTechnique = crossFade.Techniques[0];

                // The fade advances here in Draw, 0.01 per frame, so a swap to the next floor
                // image takes about 100 drawn frames.
                crossfadeAmount += 0.01f;

                if (crossfadeAmount > 1.0f)
                {
                    crossfadeAmount = 0;
                    currentFloorImage++;
                    nextFloorImage++;
                    // Both indices wrap over the eight floor textures, so next stays one ahead of
                    // current.
                    if (nextFloorImage >= backdropTextures.Length) nextFloorImage = 0;
                    if (currentFloorImage >= backdropTextures.Length) currentFloorImage = 0;
                }

                crossFade.Parameters["ColourMap2"].SetValue(backdropTextures[nextFloorImage]);
                crossFade.Parameters["TintColour"].SetValue(borderColour.ToVector4());
                crossFade.Parameters["FadeAmount"].SetValue(crossfadeAmount);
                // Draws the current floor tile as the base image; the shader supplies the next
                // tile and the fade mix.
                spriteBatch.Draw(backdropTextures[currentFloorImage], Vector2.Zero, Color.White);
                spriteBatch.End();

                GraphicsDevice.SetRenderTarget(null);
                // From here the render target itself is the floor texture for the scene.
                floorTexture = floorRenderTarget;

                // Clears the back buffer, which is black again after the target switch, before the
                // scene is drawn.
                GraphicsDevice.Clear(Color.Black);

                #endregion
                #region Ensure player can't purchase content message...

                // The request from Update becomes the shown state here, and stays set until Update
                // clears both flags.
                if (showCantPurchase && !showingCantPurchase)
                    showingCantPurchase = true;

                if (showingCantPurchase)
                {
                    // The message is drawn into the score render target and shown on the screen
                    // model through highScoresTexture.
                    GraphicsDevice.SetRenderTarget(highScoresRenderTarget);
                    GraphicsDevice.Clear(Color.Black);

                    spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Additive);

                    // Each line is centred by taking half its measured size away from a centre
                    // point.
                    Vector2 pos1 = new Vector2(highScoresRenderTarget.Width / 2, 90);
                    pos1 -= mediumFont.MeasureString("You need to be signed in to a profile") / 2;
                    spriteBatch.DrawString(mediumFont, "You need to be signed in to a profile", pos1, Color.White);
                    Vector2 pos2 = new Vector2(highScoresRenderTarget.Width / 2, 125);
                    pos2 -= mediumFont.MeasureString("which can purchase online content.") / 2;
                    spriteBatch.DrawString(mediumFont, "which can purchase online content.", pos2, Color.White);
                    Vector2 pos3 = new Vector2(highScoresRenderTarget.Width / 2, 200);
                    pos3 -= mediumFont.MeasureString("Press     to cancel, or") / 2;
                    spriteBatch.DrawString(mediumFont, "Press     to cancel, or", pos3, Color.White);
                    Vector2 pos4 = new Vector2(highScoresRenderTarget.Width / 2, 230);
                    pos4 -= mediumFont.MeasureString("     to sign in with another profile.") / 2;
                    spriteBatch.DrawString(mediumFont, "     to sign in with another profile.", pos4, Color.White);

                    // The B and A icons are placed in the blank gaps left inside the text lines.
                    spriteBatch.Draw(buttonB, new Vector2(247, 180), Color.White);
                    spriteBatch.Draw(buttonA, new Vector2(80, 210), Color.White);

                    spriteBatch.End();

                    GraphicsDevice.SetRenderTarget(null);
                    highScoresTexture = highScoresRenderTarget;

                    GraphicsDevice.Clear(Color.Black);
                }

                #endregion
                #region Local/Online highscores dispay...

                // The score list is rendered into its own target through the ripple shader, then
                // mapped onto the screen model.
                if (showHighScores)
                {
                    GraphicsDevice.SetRenderTarget(highScoresRenderTarget);
                    GraphicsDevice.Clear(Color.Black);

                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, null, null, null, ripple);

                    // With no scores, a single centred line is shown instead of the list.
                    if (highScoreCount == 0)
                    {
                        Vector2 pos = new Vector2(highScoresRenderTarget.Width / 2, highScoresRenderTarget.Height / 2);
                        pos -= mediumFont.MeasureString("No highscores set!  Go play the game!") / 2;

                        spriteBatch.DrawString(mediumFont, "No highscores set!  Go play the game!", pos, Color.White);
                    }

                    if (highScoreCount > 0)
                    {
                        // Runs from one row above to one row below the visible seven, so rows are
                        // ready to slide in during a scroll; slots outside 0 to highScoreCount - 1
                        // are skipped.
                        for (int i = -1; i < highScoreShowNumber + 1; i++)
                        {
                            int ArraySlot = i + highScorePosition;
                            if (ArraySlot < highScoreCount && ArraySlot > -1)
                            {
                                // Row y is scoreScrollPos + 58 + i * 42. At rest, row 0 is at 58
                                // and row -1 is at 16, under the header mask; rank numbers are
                                // shown one-based.
                                spriteBatch.DrawString(mediumFont, (ArraySlot + 1).ToString(), new Vector2(2, scoreScrollPos + 58 + (i * 42)), borderColour);
                                spriteBatch.DrawString(mediumFont, scores[i + highScorePosition].Gamertag, new Vector2(60, scoreScrollPos + 58 + (i * 42)), borderColour);
                                spriteBatch.DrawString(mediumFont, scores[i + highScorePosition].Note, new Vector2(270, scoreScrollPos + 58 + (i * 42)), borderColour);
                                spriteBatch.DrawString(mediumFont, scores[i + highScorePosition].Score.ToString(), new Vector2(470, scoreScrollPos + 58 + (i * 42)), borderColour);

                            }
                        }

                        // A black band as tall as a text line plus 12 pixels is drawn over the top
                        // rows, so rows scrolling under the column headings are hidden.
                        spriteBatch.Draw(scoreMask, new Rectangle(0, 0, highScoresRenderTarget.Width, (int)mediumFont.MeasureString("W").Y + 12), Color.Black);

                        spriteBatch.DrawString(mediumFont, "#", new Vector2(2, 10), borderColour);
                        spriteBatch.DrawString(mediumFont, "Player", new Vector2(60, 10), borderColour);
                        spriteBatch.DrawString(mediumFont, "Level", new Vector2(270, 10), borderColour);
                        spriteBatch.DrawString(mediumFont, "Score", new Vector2(470, 10), borderColour);
                    }

                    // Elapsed milliseconds / 900 per frame, so the shader time grows by about one
                    // unit every 0.9 seconds.
                    rippleTimer += ((float)gameTime.ElapsedGameTime.Milliseconds / 900);

                    ripple.Parameters["fTimer"].SetValue(rippleTimer);
                    ripple.Parameters["fxStrength"].SetValue(0.3f);

                    // The backdrop tint uses half-strength border colour; the saved value is put
                    // back after End, so Update's easing continues from the real colour.
                    Color savedBorderColour = borderColour;
                    borderColour.R /= 2;
                    borderColour.G /= 2;
                    borderColour.B /= 2;
                    borderColour.A /= 2;

                    spriteBatch.Draw(highScoresOverlay, new Rectangle(0, 0, highScoresRenderTarget.Width, highScoresRenderTarget.Height), Color.White);

                    // The filter decides which backdrop is drawn; when the value is neither
                    // string, no backdrop is drawn.
                    if (highScoreQueryFilter == "OL") spriteBatch.Draw(onlineScoresBackdrop, new Rectangle(0, 0, highScoresRenderTarget.Width, highScoresRenderTarget.Height), borderColour);
                    if (highScoreQueryFilter == "LO") spriteBatch.Draw(localScoresBackdrop, new Rectangle(0, 0, highScoresRenderTarget.Width, highScoresRenderTarget.Height), borderColour);

                    spriteBatch.End();

                    borderColour = savedBorderColour;

                    GraphicsDevice.SetRenderTarget(null);
                    highScoresTexture = highScoresRenderTarget;

                    GraphicsDevice.Clear(Color.Black);
                }
                #endregion

                #region Post-processed canvas render for background...

                GraphicsDevice.BlendState = BlendState.Opaque;
                GraphicsDevice.DepthStencilState = DepthStencilState.Default;

                // The scene window starts 20 blocks behind the block under the camera, with one
                // block per 20 units of Z, and never below 0. Near the origin the window is blocks
                // 0 to 50.
                int startBlock = Math.Max(0, Math.Abs((int)camera.Position.Z / 20) - 20);
                int maximumBlock = startBlock + 50;
                // The window is clamped to the level's last block index.
                if (maximumBlock > levelData.levelMap.Count - 1)
                {
                    maximumBlock = levelData.levelMap.Count - 1;
                }

                basicEffect.DirectionalLight1.DiffuseColor = Color.GhostWhite.ToVector3(); 

                // Floor tiles cover startBlock / 8 up to maximumBlock / 6; for the window 0 to 50
                // that is tiles 0 to 7.
                int nextFloorTile = maximumBlock / 6;
                int setFloorTile = startBlock / 8;
                for (int z = setFloorTile, n = nextFloorTile; z < n; ++z)
                {
                    for (int f = 0, fMax = levelData.floorMap[z].world.Length; f < fMax; ++f)
                    {
                        DrawBasicEffectModel(backdropTile, levelData.floorMap[z].world[f], camera.View, camera.Projection, floorTexture, 0);
                    }
                }

                for (int i = startBlock; i < maximumBlock; i++)
                {
                    for (int s = 0; s < levelData.levelMap[i].block.Length; ++s)
                    {
                        // Each character of a block row picks a texture from blockMap; "F" uses
                        // texture 0; other characters give -1 and are not drawn.
                        int colourSet = blockMap.IndexOf(levelData.levelMap[i].block.Substring(s, 1));
                        if (levelData.levelMap[i].block.Substring(s, 1) == "F") colourSet = 0;

                        if (colourSet > -1)
                            DrawBasicEffectModel(standardBlock, levelData.levelMap[i].world[s], camera.View, camera.Projection, blockColours[colourSet], 0);
                    }

                    // A row whose second character is "F" also gets the arch model at that row's
                    // backdrop position 9.
                    if (levelData.levelMap[i].block.Substring(1, 1) == "F")
                        DrawBasicEffectModel(screenArch, levelData.backdropMap[i].world[9], camera.View, camera.Projection, null, 0);
                }

                // Deferred, so that the screen models drawn inside the batch keep their own shaders.
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);

                // A 56 pixel band across the screen at 78% of its height, later filled with the
                // border colour behind the player names.
                Rectangle playerNameMask = new Rectangle(0, (int)(GraphicsDevice.PresentationParameters.BackBufferHeight * 0.78f), GraphicsDevice.PresentationParameters.BackBufferWidth, 56);

                #region Select displayed media (default, videoPlayer, highscores)...

                // With no clip playing and no scores shown, the screen shows the default image,
                // and music is put back to normal volume on each of those frames.
                if (vidPlayer.State != MediaState.Playing && !showHighScores)
                {
                    DrawBasicEffectModel(vidScreen, levelData.vidScreenWorld, camera.View, camera.Projection, defaultScreen, 0);
                    BlazingBalls.soundEngine.SetVolumeNormal();
                }

                // While a clip plays, the current video frame is the screen texture.
                if (vidPlayer.State == MediaState.Playing && !showHighScores)
                {
                    DrawBasicEffectModel(vidScreen, levelData.vidScreenWorld, camera.View, camera.Projection, vidPlayer.GetTexture(), 0);
                }

                // The score screen, and below it the controller summary or the purchase message,
                // are drawn on the same screen model after the branches above.
                if(showHighScores)
                {
                    DrawBasicEffectModel(vidScreen, levelData.vidScreenWorld, camera.View, camera.Projection, highScoresTexture, 0);
                }

                if (showingControls)
                {
                    DrawBasicEffectModel(vidScreen, levelData.vidScreenWorld, camera.View, camera.Projection, controllerSummary, 0);
                }

                if (showingCantPurchase)
                {
                    DrawBasicEffectModel(vidScreen, levelData.vidScreenWorld, camera.View, camera.Projection, highScoresTexture, 0);
                }

                #endregion

                // The player name band uses the first block texture tinted with the current border
                // colour.
                spriteBatch.Draw(blockColours[0], playerNameMask, borderColour);

                #endregion

                #region Post-processed letterbox render for foreground content...
                #region Controller, movement and "switch game type" box...

                // The carousel, player cards and button hints are shown only once a pad has
                // claimed the menu.
                if (controllerFound)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        Color inactiveWithinMode = Color.White;
                        // Tile 1 starts dark grey when there is no second player.
                        if (i == 1 && !player2Found) inactiveWithinMode = Color.DarkGray;

                        // Tiles away from the selected one get darker: at a distance of 2 the
                        // divisor is 3, so white's 255 becomes 85 per channel.
                        int distanceFromActiveMode = Math.Abs(currentMenuItem - i);
                        if (distanceFromActiveMode > 0)
                        {
                            distanceFromActiveMode++;
                            inactiveWithinMode.R /= (byte)distanceFromActiveMode;
                            inactiveWithinMode.G /= (byte)distanceFromActiveMode;
                            inactiveWithinMode.B /= (byte)distanceFromActiveMode;
                        }

                        spriteBatch.Draw(menuTileTextures[i], menuTilePositions[i] + menuTileOffset, inactiveWithinMode);

                    }

                    // Player one's card is at the left; its tag is centred under the picture at x
                    // = 182.
                    spriteBatch.Draw(player1Pic, new Vector2(150, 120), Color.Gray);
                    spriteBatch.DrawString(smallFont, player1Tag, new Vector2(182 - (smallFont.MeasureString(player1Tag).X / 2), 188), Color.LightGray);

                    // Player two's card is hidden during level select and while the score list is
                    // shown.
                    if (player2Found && !selectingLevel && !showHighScores)
                    {
                        spriteBatch.Draw(player2Pic, new Vector2(1100, 120), Color.Gray);
                        spriteBatch.DrawString(smallFont, player2Tag, new Vector2(1132 - (smallFont.MeasureString(player2Tag).X / 2), 188), Color.LightGray);
                    }

                    #region Play intro button navigation footer (Non-paged)

                    // In close-up, except on the score screen, a single B hint is placed where the
                    // tile's A hint would be.
                    if (cameraInCloseUp && !showHighScores)
                    {
                        spriteBatch.Draw(buttonB, menu[currentMenuItem].aAction, Color.White);
                        spriteBatch.DrawString(mediumFont, "Back to menu", menu[currentMenuItem].aAction - new Vector2(5 + mediumFont.MeasureString("Back to menu").X, 0), Color.White);
                    }

                    #endregion

                    #region Highscores list navigation footer (Paged)

                    if (cameraInCloseUp && showHighScores)
                    {
                        spriteBatch.Draw(buttonB, menu[currentMenuItem].aAction, Color.White);
                        spriteBatch.DrawString(mediumFont, "Back to menu", menu[currentMenuItem].aAction - new Vector2(5 + mediumFont.MeasureString("Back to menu").X, 0), Color.White);

                        // The filter swap hint appears only under the same privilege check Update
                        // uses for X.
                        if (Gamer.SignedInGamers[activePlayer] != null && Gamer.SignedInGamers[activePlayer].Privileges.AllowTradeContent)
                        {
                            spriteBatch.Draw(buttonX, new Vector2(640 - (buttonX.Width / 2), 460), Color.White);


                            // Shown only if the filter holds neither known value.
                            string markToDisplay = "INIT ERROR!!";
                            if (highScoreQueryFilter == "OL") markToDisplay = "View local scores";
                            else if (highScoreQueryFilter == "LO") markToDisplay = "View global scores";

                            spriteBatch.DrawString(mediumFont, markToDisplay, new Vector2(640 - (mediumFont.MeasureString(markToDisplay).X / 2), 500), Color.White);
                        }

                        // The scroll hint appears only when there are more scores than the seven
                        // visible rows.
                        if (highScoreShowNumber < highScoreCount)
                        {
                            spriteBatch.Draw(buttonLS, menu[currentMenuItem].xAction, Color.White);
                            spriteBatch.DrawString(mediumFont, "Scroll", menu[currentMenuItem].xAction + new Vector2(buttonX.Width + 5, 0), Color.White);
                        }
                    }

                    if (cameraInCloseUp && showingControls)
                    {
                        spriteBatch.Draw(buttonB, menu[currentMenuItem].aAction, Color.White);
                        spriteBatch.DrawString(mediumFont, "Back to menu", menu[currentMenuItem].aAction - new Vector2(5 + mediumFont.MeasureString("Back to menu").X, 0), Color.White);
                    }

                    #endregion

                    #region Menu movement/footer and select actions

                    // Arrows and the tile's button hints appear only on the plain carousel, not in
                    // close-up or during level select.
                    if (!selectingLevel && !cameraInCloseUp)
                    {
                        // The left arrow is hidden on tile 0 and the right arrow on the last tile,
                        // matching the clamps in Update.
                        if (currentMenuItem > 0)
                        {
                            spriteBatch.DrawString(largeFont, "<<", new Vector2(130, menuTilePositions[0].Y - 65), borderColour);
                        }

                        if (currentMenuItem < menu.Count - 1)
                        {
                            spriteBatch.DrawString(largeFont, ">>", new Vector2(1150 - largeFont.MeasureString(">>").Y, menuTilePositions[0].Y - 65), borderColour);
                        }

                        // A hint is drawn only for a button whose tile label is not empty; the A
                        // label is right-aligned before its icon, the others follow their icons.
                        if (menu[currentMenuItem].buttonAaction != "")
                        {
                            spriteBatch.Draw(buttonA, menu[currentMenuItem].aAction, Color.White);
                            spriteBatch.DrawString(mediumFont, menu[currentMenuItem].buttonAaction, menu[currentMenuItem].aAction - new Vector2(5 + mediumFont.MeasureString(menu[currentMenuItem].buttonAaction).X, 0), Color.White);
                        }
                        if (menu[currentMenuItem].buttonBaction != "")
                        {
                            spriteBatch.Draw(buttonB, menu[currentMenuItem].bAction, Color.White);
                            spriteBatch.DrawString(mediumFont, menu[currentMenuItem].buttonBaction, menu[currentMenuItem].bAction + new Vector2(buttonB.Width + 5, 0), Color.White);
                        }
                        if (menu[currentMenuItem].buttonXaction != "")
                        {
                            spriteBatch.Draw(buttonX, menu[currentMenuItem].xAction, Color.White);
                            spriteBatch.DrawString(mediumFont, menu[currentMenuItem].buttonXaction, menu[currentMenuItem].xAction + new Vector2(buttonX.Width + 5, 0), Color.White);
                        }
                        if (menu[currentMenuItem].buttonYaction != "")
                        {
                            spriteBatch.Draw(buttonY, menu[currentMenuItem].yAction, Color.White);
                            spriteBatch.DrawString(mediumFont, menu[currentMenuItem].buttonYaction, menu[currentMenuItem].yAction + new Vector2(buttonA.Width + 5, 0), Color.White);
                        }
                    }

                    #endregion
                }

                #endregion

                #region Level select renders...

                // The picker replaces the screen texture with the shown level's screenshot and the
                // hints with confirm and Cancel; it is hidden once the wind-down starts.
                if (selectingLevel && !windingDown)
                {
                    DrawBasicEffectModel(vidScreen, levelData.vidScreenWorld, camera.View, camera.Projection, levelScreenShot[currentDisplayedLevel], 0);
                    // The level name is centred on (645, 290).
                    spriteBatch.DrawString(mediumFont, levelName[currentDisplayedLevel], new Vector2(645, 290) - (mediumFont.MeasureString(levelName[currentDisplayedLevel]) / 2), borderColour);

                    #region Change level action / cancel menu...

                    spriteBatch.Draw(buttonA, menu[currentMenuItem].aAction, Color.White);
                    spriteBatch.DrawString(mediumFont, menu[currentMenuItem].buttonAaction, menu[currentMenuItem].aAction - new Vector2(5 + mediumFont.MeasureString(menu[currentMenuItem].buttonAaction).X, 0), Color.White);

                    spriteBatch.Draw(buttonB, menu[currentMenuItem].bAction, Color.White);
                    spriteBatch.DrawString(mediumFont, "Cancel", menu[currentMenuItem].bAction + new Vector2(buttonB.Width + 5, 0), Color.White);

                    #endregion
                }

                #endregion

                #region Controller connection box...

                // Until a pad claims the menu, a flashing Start prompt is shown.
                if (!controllerFound)
                {
                    Vector2 startPos = new Vector2(460 - buttonStart.Width / 2, 561);

                    DateTime lampCheck = DateTime.Now;
                    // Alpha is the current millisecond / 1000, so the prompt fades in over each
                    // second and then jumps back to clear.
                    float lampTime = Math.Abs(lampCheck.Millisecond) / 1000f;

                    spriteBatch.Draw(buttonStart, startPos, new Color(1f, 1f, 1f, lampTime));
                    spriteBatch.DrawString(mediumFont, "Player 1 Press START!", startPos + new Vector2(buttonStart.Width, 8), new Color(1f, 1f, 1f, lampTime));
                }

                #endregion
                #region Player2 connection box...

                // After the first player joins, the right-hand card flashes a Start prompt in the
                // same way until a second pad joins.
                if (controllerFound && !player2Found)
                {
                    spriteBatch.DrawString(smallFont, "2P Press Start!", new Vector2(1132 - (smallFont.MeasureString("2P Press Start!").X / 2), 188), Color.LightGray);

                    Vector2 newP2 = new Vector2(1100, 120);
                    float p2Time = Math.Abs(DateTime.Now.Millisecond) / 1000f;
                    spriteBatch.Draw(buttonStart, newP2, new Color(1f, 1f, 1f, p2Time));
                }

                #endregion

                #region Storage device failure (Help area)...

                // Shown while storage was declined and no retry is pending, so it disappears as
                // soon as Y sets retryStorage in Update.
                if (BlazingBalls.userDeclinedStorage && !BlazingBalls.retryStorage && !windingDown)
                {
                    spriteBatch.DrawString(smallFont, "Highscores not available - press        to choose a storage device!", new Vector2(375, 100), Color.White);
                    spriteBatch.Draw(buttonY, new Vector2(650, 93), Color.White);
                }

                #endregion

                // Ends the one batch that holds the screen models and the whole overlay.
                spriteBatch.End();

                #endregion
            }

            base.Draw(gameTime);
        }

        #endregion
    }
}
