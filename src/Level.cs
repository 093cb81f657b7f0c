/*
 * Runs the ball-rolling gameplay for one or two players as an XNA DrawableGameComponent: it loads
 * the level's art, reads each player's gamepad, moves each ball against the block grid held in
 * LevelData, and renders every player's view. Initialize sets up default players, the pause menu
 * and a LevelData. setNumberOfPlayers then rebuilds the players with their viewports, cameras and
 * borders, which Update and Draw both read. Each Update either picks the first level and returns,
 * drives the pause menu, or runs countdown, input, collision, physics, scoring, deaths and level
 * changes for every player. Draw renders all viewports into one shared target, composites it to
 * the screen through a ripple shader, then overlays the game-over image and the pause menu.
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

namespace BlazingBalls
{
    //Level class, populated by LevelData, describes positions of visual elements and the ball's
    //actions based on those positions.  Also, gets player inputs and uses them to move the ball.
    public class Level : DrawableGameComponent
    {
        /// <summary>
        /// The position of a block letter in this string picks its blockColours texture. Each
        /// colour has an upper-case letter for the even DARK texture and a lower-case one for the
        /// LIGHT texture after it: 'R' is index 2 (RedDARK) and 'r' is index 3 (RedLIGHT). Any
        /// character not in the string, such as a space or '.', gives -1 and draws no block. 'F' is
        /// forced to index 0 in Draw.
        /// </summary>
        string blockMap = "WwRrYyGgCcBbPp";
        /// <summary>
        /// Holds the current level: the levelMap rows, each with a block string and one world
        /// matrix per column, plus floorMap, backdropMap, coinMap and parTime. It is set to null
        /// when the game-over delay ends.
        /// </summary>
        LevelData gameLevel;

        /// <summary>
        /// Score pop-ups. Update advances them every frame and drops faded ones; Draw shows each
        /// one only in the viewport whose index matches its player field.
        /// </summary>
        List<FallingText> fallingText;

        /// <summary>
        /// Models drawn through DrawBasicEffectModel. The coin and sphere models are also drawn
        /// flattened by DrawShadow.
        /// </summary>
        Model standardBlock, distantBlock, backdropTile, standardSphere, endArch, standardCoin;

        /// <summary>
        /// Positions of coins the current player touched in this update. They are gathered during
        /// the foreach over coinMap and removed only after that loop ends, because a List cannot be
        /// changed while foreach enumerates it.
        /// </summary>
        List<Vector3> coinKillList = new List<Vector3>();

        /// <summary>
        /// The game's shared ContentManager, taken in the constructor and used by LoadContent for
        /// every asset.
        /// </summary>
        ContentManager Content;
        /// <summary>
        /// One entry per player, created by Initialize and recreated by setNumberOfPlayers. The
        /// loops index it up to numberOfPlayers, so its length must match that count.
        /// </summary>
        public Player[] players;
        /// <summary>
        /// When windingDown is true, Update moves the selected pause tile to its chosen position
        /// and the rest to their dismissed positions. playingGameOver is set once every player is
        /// out; it stops level advance and leads to shutdown at gameOverFinish.
        /// </summary>
        bool windingDown, gameOver, playingGameOver;
        /// <summary>
        /// Set to five seconds after game over starts. Update disables the component once this time
        /// passes, and Draw scales the game-over image by the seconds still left until it.
        /// </summary>
        DateTime gameOverFinish;
        /// <summary>
        /// The per-player setup and many draw branches test only for 1 or 2 players.
        /// </summary>
        public int numberOfPlayers;

        //Content.  This is all the various textures needed for the different aspects of the scene drawn in the game.  Probably needs 
        //reorganising into groups so that it can all be deleted once the level is done... !!!
        Texture2D[] blockColours, countdownImages, ballTextures, backdropTextures;

        Texture2D sphereTexture, lifeSymbol, checkers, checkerMask;
        Texture2D gameOverTexture, redBorder, pauseMenuTexture, coinpoints, firepart, buttonA, buttonB;

        BasicEffect basicEffect;

        /// <summary>
        /// crossFade blends two backdrop textures into the floor target. screenRipple is the sprite
        /// effect used when each viewport is copied to the back buffer; it is fed the fTimer and
        /// fxStrength parameters.
        /// </summary>
        Effect screenRipple, crossFade;

        SpriteBatch spriteBatch;

        /// <summary>
        /// Both slots point at the same shared BlazingBalls render target, and Draw uses only slot
        /// 0.
        /// </summary>
        RenderTarget2D[] blurTarget = new RenderTarget2D[2];
        /// <summary>
        /// In each Draw, previousFrame[0] takes currentFrame[0]'s reference before currentFrame[0]
        /// is pointed at blurTarget[0]. Both are then drawn additively for every viewport.
        /// </summary>
        Texture2D[] currentFrame = new Texture2D[2];
        Texture2D[] previousFrame = new Texture2D[2];

        /// <summary>
        /// Used for all HUD and menu text. MeasureString on it gives the widths used to centre
        /// strings.
        /// </summary>
        SpriteFont debugFont;
        /// <summary>
        /// -1 means no level has been chosen yet, and Update's first pass picks one. Otherwise it
        /// runs from 0 to 19, or from 0 to 3 in trial mode, and wraps to 0. The HUD and the
        /// high-score entries show it plus one.
        /// </summary>
        int currentLevel;
        /// <summary>
        /// The full-screen viewport captured in LoadContent. setNumberOfPlayers halves it for split
        /// screen, and Draw restores it for the pause menu.
        /// </summary>
        public Viewport viewPort;

        //Both of these variables are specifing that this class's gamePaused bool has been paused by the player shown in "gamePausedBy"
        bool gamePaused;
        /// <summary>
        /// Only the controller stored here can move through and choose pause-menu items. Every
        /// other pad is read but ignored while paused.
        /// </summary>
        PlayerIndex gamePausedBy;

        //Coins constantly rotate, this variable keeps track of the floating point rotation of model
        float coinRotation;

        //These are the two variables need to specify which of the gamepads XNA sees as 1-4.  By default, the user can choose which they like but if they JUST
        //play with one thumbstick, only that stick will work and only on the gamepad specified by p1/p2 controller! !!
        public PlayerIndex p1Controller, p2Controller;

        /// <summary>
        /// A 512 x 512 target that gets the crossfaded backdrop each Draw in single player and is
        /// then used as the floor tiles' texture.
        /// </summary>
        RenderTarget2D floorRenderTarget;

        //Displaying where we're starting from on the menu screen!
        int startingLevel;

        //The level plane and light direction are used first to generate the projection matrix for the shadows
        Plane roadPlane;
        /// <summary>
        /// The light points straight down.
        /// </summary>
        Vector3 shadowLightDir;
        /// <summary>
        /// Built in LoadContent with Matrix.CreateShadow, so it projects geometry onto the road
        /// plane along shadowLightDir.
        /// </summary>
        Matrix shadow;
        /// <summary>
        /// The stencil test passes only where the stencil value equals 0, and a pass increments it.
        /// After Draw clears the stencil to 0, each pixel takes shadow at most once, so overlapping
        /// shadow triangles don't darken a spot twice.
        /// </summary>
        DepthStencilState shadowStencil = new DepthStencilState { StencilEnable = true, ReferenceStencil = 0, StencilFunction = CompareFunction.Equal, StencilPass = StencilOperation.Increment };

        //The backdrop to the level can be anything loaded into backdropTextures[] but these variables keep track of the fallthrough from one to the
        //next allowing eachother to crossfade
        int currentFloorImage, nextFloorImage;
        /// <summary>
        /// Runs from 0 to 1, rising by 0.005 per Draw. A full blend between two backdrops takes 200
        /// drawn frames, about 3.3 seconds at 60 frames per second.
        /// </summary>
        float crossfadeAmount;

        /// <summary>
        /// One value per player. It is the ripple strength passed to the shader, built up on yellow
        /// blocks and decayed everywhere else.
        /// </summary>
        float[] rippleAmount = new float[2];
        /// <summary>
        /// One value per player. It advances by elapsed milliseconds / 500 each Draw, so it gains 2
        /// per second, and feeds the shader's fTimer.
        /// </summary>
        float[] rippleTimer = new float[2];

        //A bunch of vector2's to draw text to the screen!  Keep it clean!!
        Vector2 scoreBoard, scorePos, timePos, livesPos, livesiconsPos, levelPos;

        //When the player passes a multiple of 25000 points they gain an extra life (up to 8)
        int prevModScore, playerModScore;
        /// <summary>
        /// Hold oldscore / 25000 and score / 25000. For example, going from 24,900 to 25,200 moves
        /// the quotient from 0 to 1 and the remainder from 24,900 to 200, which grants a life.
        /// </summary>
        int prevbase, playerbase;
        /// <summary>
        /// The grey bar behind the HUD text, in viewport-local coordinates.
        /// </summary>
        Rectangle bkdrp;

        //Bounding Spheres and Boxes used for collision detection
        BoundingSphere playerSphere;

        /// <summary>
        /// Axis-aligned boxes rebuilt around block translations. currentBox spans 40 x 40 on the
        /// ground plane and the side boxes 20 x 20. Min and Max share the block's Y, so each box is
        /// flat at that height.
        /// </summary>
        BoundingBox currentBox, aheadBox, leftBox, rightBox;

        //TimeSpans to display the time remaining for the level
        TimeSpan levelTime, timeRemaining, remaining;

        Color drawColour, countfade;

        Vector2 gamerPicPos, gamerTagPos;
        Vector2 screenCenter;

        /// <summary>
        /// centerTag is half the gamertag's width in pixels. number is the countdown digit, clamped
        /// to 3.
        /// </summary>
        int centerTag, number;
        /// <summary>
        /// scale is the countdown image's zoom, from (1000 - remaining milliseconds) / 100.
        /// </summary>
        float scale, blur;
        /// <summary>
        /// Alpha for the countdown image, falling from 255 to 0 across each second.
        /// </summary>
        byte fade;
        List<MenuTile> pauseMenu;
        /// <summary>
        /// Index into pauseMenu. Update clamps it to the range 0 to Count - 1 without wrapping, and
        /// item 0 continues while item 1 exits.
        /// </summary>
        public int currentMenuItem;

        /// <summary>
        /// Points at floorRenderTarget once the single-player crossfade has been drawn into it.
        /// </summary>
        Texture2D drawFloorImage;
        /// <summary>
        /// Both take the same viewport rectangle, so each player's region of the shared target is
        /// copied to the same place on the back buffer.
        /// </summary>
        Rectangle source, viewbox;
        /// <summary>
        /// Given radius 8 and placed on player one's ball during two-player collision checks. A
        /// contact is detected once the centres are less than 16 units apart.
        /// </summary>
        BoundingSphere p1 = new BoundingSphere();
        /// <summary>
        /// Given radius 8 and placed on player two's ball for the same check.
        /// </summary>
        BoundingSphere p2 = new BoundingSphere();

        /// <summary>
        /// currentRow and currentCol are scratch values shared by Update (the grid cell under a
        /// ball) and Draw (a row estimate for culling). Each recomputes them before use.
        /// collisRecurse caps the ball-separation loop at 10 steps.
        /// </summary>
        int currentRow, currentCol, collisRecurse;

        /// <summary>
        /// Three camera distances, 150, 300 and 50, chosen per player by selectedViewOffset, which
        /// the Back button cycles through 0, 1, 2.
        /// </summary>
        float[] cameraOffset;

        /// <summary>
        /// Only the content manager is cached here. All other setup waits for Initialize and
        /// LoadContent.
        /// </summary>
        public Level(Game game) : base(game)
        {
            System.Diagnostics.Trace.WriteLine("LEVEL CLASS INSTANTIATED!");
            Content = Game.Content;
            System.Diagnostics.Trace.WriteLine("Content processor set");
        }

        public override void Initialize()
        {
            // In XNA, DrawableGameComponent.Initialize calls LoadContent. That means textures,
            // viewPort and redBorder already exist when the code below runs.
            base.Initialize();
            System.Diagnostics.Trace.WriteLine("Initializing LEVEL()");
            System.Diagnostics.Trace.WriteLine("Depth Stencil Set");
            BlazingBalls.soundEngine.active = true;
            System.Diagnostics.Trace.WriteLine("soundEngine set ACTIVE");
            gamePaused = false;
            // Each index matches a selectedViewOffset value, and the chosen distance is added to
            // the ball's Z to place the camera.
            cameraOffset = new float[3];
            cameraOffset[0] = 150;
            cameraOffset[1] = 300;
            cameraOffset[2] = 50;
            System.Diagnostics.Trace.WriteLine("camerOffset array populated");

            p1 = new BoundingSphere();
            p2 = new BoundingSphere();
            playerSphere = new BoundingSphere();
            System.Diagnostics.Trace.WriteLine("BoundingSpheres created");
            currentFloorImage = 0;
            nextFloorImage = 1;
            crossfadeAmount = 0.0f;
            // -1 makes Update's first pass choose the starting level and start each player on it,
            // instead of running gameplay.
            currentLevel = -1;
            numberOfPlayers = 1;

            System.Diagnostics.Trace.WriteLine("Player count, floor int vars and crossfade variables set");

            fallingText = new List<FallingText>();
            System.Diagnostics.Trace.WriteLine("fallingText initialised");

            pauseMenu = new List<MenuTile>();
            System.Diagnostics.Trace.WriteLine("Pause menu initialized");

            // These default single-player entries get only a controller. Viewport, camera and
            // border come from setNumberOfPlayers.
            players = new Player[numberOfPlayers];
            System.Diagnostics.Trace.WriteLine("Players initialized");
            for (int i = 0; i < numberOfPlayers; i++)
            {
                players[i] = new Player();
                players[i].Initialize();
                if (i == 0)
                {
                    players[i].controller = p1Controller;
                }
                if (i == 1)
                {
                    players[i].controller = p2Controller;
                }
            }
            System.Diagnostics.Trace.WriteLine("Players populated");

            // Rebuilds the list made above, so the menu holds only the two tiles added next.
            pauseMenu = new List<MenuTile>();

            // Tile order matters: Update treats index 0 as Continue and index 1 as exit to the
            // menu.
            pauseMenu.Add(new MenuTile(new Vector2(60, -61), new Vector2(20, -61), new Vector2(9200, 120), new Vector2(-500, 120), 
                "Continue", "Continue game", Color.Lime, Color.MidnightBlue, "Continue", "", "", ""));

            pauseMenu.Add(new MenuTile(new Vector2(60, -21), new Vector2(20, -21), new Vector2(1900, 170), new Vector2(-500, 170), 
                "Exit to menu", "Back to main menu", Color.Lime, Color.MidnightBlue, "Exit", "", "", ""));

            // In trial mode each tile's X-button text is set to an unlock prompt. Outside trial
            // mode, Update blanks it on every paused frame.
            if (Guide.IsTrialMode)
            {
                foreach (MenuTile menuTile in pauseMenu)
                    menuTile.buttonXaction = "Unlock game";
            }
            System.Diagnostics.Trace.WriteLine("Pause menu populated");

            playingGameOver = false;
            gamePaused = false;

            // Loads level 0 so gameLevel holds data before Update's first pass sets the real
            // starting level.
            gameLevel = new LevelData();
            System.Diagnostics.Trace.WriteLine("gameLevel initialized");
            gameLevel.SetLevel(0);
            System.Diagnostics.Trace.WriteLine("gameLevel SET to 0");
        }

        /// <summary>
        /// Replaces every player and records the starting level for Update's first pass. It reads
        /// viewPort and redBorder, which LoadContent assigns in this code, so it belongs after
        /// content loading. One player gets the full viewport. Two players split it into left and
        /// right halves: a 1280-wide viewport gives each 640 pixels, and player two's X becomes
        /// 640. Each player's camera is built from its own aspect ratio, so a 1280 x 720 screen
        /// gives split views an aspect of 640 / 720, about 0.89.
        /// </summary>
        public void setNumberOfPlayers(int NumPlayers, int startinglevel)
        {
            startingLevel = startinglevel;
            numberOfPlayers = NumPlayers;
            players = new Player[numberOfPlayers];

            for (int i = 0; i < numberOfPlayers; i++)
            {
                players[i] = new Player();
                players[i].Initialize();
                
                // Single player setup:
                if (i == 0 && numberOfPlayers == 1)
                {
                    // Viewport is a struct, so this is a copy, and later edits to a player's
                    // viewport leave viewPort unchanged.
                    players[i].gameViewPort = viewPort;
                    players[i].Camera = new PlayerCam(players[i].gameViewPort.AspectRatio, Vector3.Zero, new Vector3(0, 30, -1500));
                    players[i].controller = p1Controller;
                    // Five points trace the title-safe rectangle bottom-left, top-left, top-right,
                    // bottom-right and back to the start, so the border's line closes.
                    List<Vector2> borderPath = new List<Vector2>();
                    borderPath.Add(new Vector2(players[i].gameViewPort.TitleSafeArea.Left, players[i].gameViewPort.TitleSafeArea.Bottom));
                    borderPath.Add(new Vector2(players[i].gameViewPort.TitleSafeArea.Left, players[i].gameViewPort.TitleSafeArea.Top));
                    borderPath.Add(new Vector2(players[i].gameViewPort.TitleSafeArea.Right, players[i].gameViewPort.TitleSafeArea.Top));
                    borderPath.Add(new Vector2(players[i].gameViewPort.TitleSafeArea.Right, players[i].gameViewPort.TitleSafeArea.Bottom));
                    borderPath.Add(new Vector2(players[i].gameViewPort.TitleSafeArea.Left, players[i].gameViewPort.TitleSafeArea.Bottom));
                    players[i].border = new ScreenBorder(redBorder, 20, borderPath);
                    players[i].gamer = BlazingBalls.gamer1Profile;

                    // The profile is fetched only for a signed-in gamer object that is not
                    // disposed. Otherwise gamerProfile stays unset and Draw skips the gamer
                    // picture because gamer is null.
                    if(players[i].gamer != null)
                        if (!players[i].gamer.IsDisposed)
                            players[i].gamerProfile = players[i].gamer.GetProfile();
                }

                // 2 player splitscreen setup:
                if (i == 0 && numberOfPlayers == 2)
                {
                    players[i].gameViewPort = viewPort;
                    // Integer halving: an odd width such as 1279 gives 639.
                    players[i].gameViewPort.Width = players[i].gameViewPort.Width / 2;
                    players[i].Camera = new PlayerCam(players[i].gameViewPort.AspectRatio, Vector3.Zero, new Vector3(0, 30, -1500));
                    players[i].controller = p1Controller;
                    List<Vector2> borderPath = new List<Vector2>();
                    borderPath.Add(new Vector2(players[i].gameViewPort.TitleSafeArea.Left, players[i].gameViewPort.TitleSafeArea.Bottom));
                    borderPath.Add(new Vector2(players[i].gameViewPort.TitleSafeArea.Left, players[i].gameViewPort.TitleSafeArea.Top));
                    borderPath.Add(new Vector2(players[i].gameViewPort.TitleSafeArea.Right, players[i].gameViewPort.TitleSafeArea.Top));
                    borderPath.Add(new Vector2(players[i].gameViewPort.TitleSafeArea.Right, players[i].gameViewPort.TitleSafeArea.Bottom));
                    borderPath.Add(new Vector2(players[i].gameViewPort.TitleSafeArea.Left, players[i].gameViewPort.TitleSafeArea.Bottom));
                    players[i].border = new ScreenBorder(redBorder, 20, borderPath);
                    players[i].gamer = BlazingBalls.gamer1Profile;

                    if(players[i].gamer != null)
                        if (!players[i].gamer.IsDisposed)
                            players[i].gamerProfile = players[i].gamer.GetProfile();
                }

                if (i == 1 && numberOfPlayers == 2)
                {
                    players[i].gameViewPort = viewPort;
                    players[i].gameViewPort.Width = players[i].gameViewPort.Width / 2;
                    // Starts right after player one's half, so the two halves tile the screen.
                    players[i].gameViewPort.X = players[i].gameViewPort.X + players[i].gameViewPort.Width;
                    players[i].Camera = new PlayerCam(players[i].gameViewPort.AspectRatio, Vector3.Zero, new Vector3(0, 30, -1500));
                    players[i].controller = p2Controller;
                    List<Vector2> borderPath = new List<Vector2>();
                    // Each x value is shifted left by player one's width, which equals player
                    // two's X. The HUD works in viewport-local coordinates the same way, by
                    // subtracting gameViewPort.X.
                    borderPath.Add(new Vector2(players[i].gameViewPort.TitleSafeArea.Left - players[0].gameViewPort.Width, players[i].gameViewPort.TitleSafeArea.Bottom));
                    borderPath.Add(new Vector2(players[i].gameViewPort.TitleSafeArea.Left - players[0].gameViewPort.Width, players[i].gameViewPort.TitleSafeArea.Top));
                    borderPath.Add(new Vector2(players[i].gameViewPort.TitleSafeArea.Right - players[0].gameViewPort.Width, players[i].gameViewPort.TitleSafeArea.Top));
                    borderPath.Add(new Vector2(players[i].gameViewPort.TitleSafeArea.Right - players[0].gameViewPort.Width, players[i].gameViewPort.TitleSafeArea.Bottom));
                    borderPath.Add(new Vector2(players[i].gameViewPort.TitleSafeArea.Left - players[0].gameViewPort.Width, players[i].gameViewPort.TitleSafeArea.Bottom));
                    players[i].border = new ScreenBorder(redBorder, 20, borderPath);
                    // Player two's gamer comes from the second profile slot. Player one reads
                    // gamer1Profile in both setups.
                    players[i].gamer = BlazingBalls.gamer2Profile;

                    if(players[i].gamer != null)
                        if (!players[i].gamer.IsDisposed)
                            players[i].gamerProfile = players[i].gamer.GetProfile();
                }
            }
        }
        /// <summary>
        /// Loads every asset the level draws, builds the shadow matrix, captures the full-screen
        /// viewport, takes the shared render targets and starts the music.
        /// </summary>
        protected override void LoadContent()
        {
            System.Diagnostics.Trace.WriteLine("Setting lighting, planes and viewports...");
            //Default light direction for level
            shadowLightDir = Vector3.Down;

            basicEffect = new BasicEffect(GraphicsDevice);

            // Fourteen slots, one per character of blockMap, in the same order.
            blockColours = new Texture2D[14];

            //Generate the level's plane for shadows
            roadPlane = new Plane(Vector3.Down, 0.0f);
            // roadPlane has a downward normal and distance 0, which is the plane y = 0. With the
            // light pointing straight down, each shadow lands directly beneath its model.
            shadow = Matrix.CreateShadow(shadowLightDir, roadPlane);

            viewPort = new Viewport();
            // The assignment replaces the blank viewport created on the line before.
            viewPort = GraphicsDevice.Viewport;
            System.Diagnostics.Trace.WriteLine("Done!");

            System.Diagnostics.Trace.WriteLine("Loading border and block textures...");
            redBorder = Content.Load<Texture2D>("LevelAssets\\BorderSource");

            blockColours[0] = Content.Load<Texture2D>("LevelAssets\\WhiteDARK");
            blockColours[1] = Content.Load<Texture2D>("LevelAssets\\WhiteLIGHT");
            blockColours[2] = Content.Load<Texture2D>("LevelAssets\\RedDARK");
            blockColours[3] = Content.Load<Texture2D>("LevelAssets\\RedLIGHT");
            blockColours[4] = Content.Load<Texture2D>("LevelAssets\\YellowDARK");
            blockColours[5] = Content.Load<Texture2D>("LevelAssets\\YellowLIGHT");
            blockColours[6] = Content.Load<Texture2D>("LevelAssets\\GreenDARK");
            blockColours[7] = Content.Load<Texture2D>("LevelAssets\\GreenLIGHT");
            blockColours[8] = Content.Load<Texture2D>("LevelAssets\\CyanDARK");
            blockColours[9] = Content.Load<Texture2D>("LevelAssets\\CyanLIGHT");
            blockColours[10] = Content.Load<Texture2D>("LevelAssets\\BlueDARK");
            blockColours[11] = Content.Load<Texture2D>("LevelAssets\\BlueLIGHT");
            blockColours[12] = Content.Load<Texture2D>("LevelAssets\\PurpleDARK");
            blockColours[13] = Content.Load<Texture2D>("LevelAssets\\PurpleLIGHT");
            System.Diagnostics.Trace.WriteLine("Done!");

            System.Diagnostics.Trace.WriteLine("Loading ball textures...");
            // Draw picks the ball texture with a modulo-5 index that includes currentLevel, so a
            // player's ball changes look from level to level. For example, level index 7 gives
            // player zero texture 2.
            ballTextures = new Texture2D[5];
            ballTextures[0] = Content.Load<Texture2D>("LevelAssets\\venus");
            ballTextures[1] = Content.Load<Texture2D>("LevelAssets\\earth");
            ballTextures[2] = Content.Load<Texture2D>("LevelAssets\\moon");
            ballTextures[3] = Content.Load<Texture2D>("LevelAssets\\ballTexture");
            ballTextures[4] = Content.Load<Texture2D>("LevelAssets\\jupiter");
            System.Diagnostics.Trace.WriteLine("Done!");

            System.Diagnostics.Trace.WriteLine("Loading crossfade shader...");
            crossFade = Content.Load<Effect>("Shaders\\CrossFade");
            System.Diagnostics.Trace.WriteLine("Done!");

            System.Diagnostics.Trace.WriteLine("Loading HUD textures...");
            gameOverTexture = Content.Load<Texture2D>("LevelAssets\\gameOver");
            coinpoints = Content.Load<Texture2D>("coinpoints");
            firepart = Content.Load<Texture2D>("fire");

            // The index is the countdown second: 0 is GO and 3 shows three. Draw clamps larger
            // values to 3.
            countdownImages = new Texture2D[4];
            countdownImages[0] = Content.Load<Texture2D>("LevelAssets\\countdownGO");
            countdownImages[1] = Content.Load<Texture2D>("LevelAssets\\countdown1");
            countdownImages[2] = Content.Load<Texture2D>("LevelAssets\\countdown2");
            countdownImages[3] = Content.Load<Texture2D>("LevelAssets\\countdown3");
            System.Diagnostics.Trace.WriteLine("Done!");

            System.Diagnostics.Trace.WriteLine("Loading floor textures...");
            // Eight backdrops, cycled in order by the crossfade in Draw and wrapped back to 0.
            backdropTextures = new Texture2D[8];
            backdropTextures[0] = Content.Load<Texture2D>("LevelAssets\\FloorTextures\\floortile1");
            backdropTextures[1] = Content.Load<Texture2D>("LevelAssets\\FloorTextures\\floortile2");
            backdropTextures[2] = Content.Load<Texture2D>("LevelAssets\\FloorTextures\\floortile3");
            backdropTextures[3] = Content.Load<Texture2D>("LevelAssets\\FloorTextures\\floortile4");
            backdropTextures[4] = Content.Load<Texture2D>("LevelAssets\\FloorTextures\\floortile5");
            backdropTextures[5] = Content.Load<Texture2D>("LevelAssets\\FloorTextures\\floortile6");
            backdropTextures[6] = Content.Load<Texture2D>("LevelAssets\\FloorTextures\\floortile7");
            backdropTextures[7] = Content.Load<Texture2D>("LevelAssets\\FloorTextures\\floortile8");
            System.Diagnostics.Trace.WriteLine("Done!");

            System.Diagnostics.Trace.WriteLine("Loading models...");
            standardBlock = Content.Load<Model>("LevelAssets\\distantBlock");
            distantBlock = Content.Load<Model>("LevelAssets\\distantBlock");
            backdropTile = Content.Load<Model>("LevelAssets\\floorplane");
            standardSphere = Content.Load<Model>("LevelAssets\\standardSphere");
            sphereTexture = Content.Load<Texture2D>("LevelAssets\\ballTexture");
            endArch = Content.Load<Model>("LevelAssets\\endArch");
            standardCoin = Content.Load<Model>("LevelAssets\\standardCoin");
            System.Diagnostics.Trace.WriteLine("Done!");

            System.Diagnostics.Trace.WriteLine("Loading final textures and spritefonts...");
            lifeSymbol = Content.Load<Texture2D>("LevelAssets\\lifeSymbol");
            debugFont = Content.Load<SpriteFont>("GameMenu\\mediumFont");
            pauseMenuTexture = Content.Load<Texture2D>("LevelAssets\\pauseMenu");


            //Button icons for the restart prompt
            buttonA = Content.Load<Texture2D>("GameMenu\\buttonA");
            buttonB = Content.Load<Texture2D>("GameMenu\\buttonB");
            System.Diagnostics.Trace.WriteLine("Done!");

            System.Diagnostics.Trace.WriteLine("Creating SpriteBatch...");
            spriteBatch = new SpriteBatch(GraphicsDevice);
            System.Diagnostics.Trace.WriteLine("Done!");

            System.Diagnostics.Trace.WriteLine("Generating rendertargets...");
            // Retries until the floor target is built without an exception. The blur targets,
            // which carry the depth buffer, and frames are shared ones from BlazingBalls.
            bool success = false;
            while (!success)
            {
                try
                {
                    floorRenderTarget = new RenderTarget2D(GraphicsDevice, 512, 512, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
                    // Because every slot references the same BlazingBalls objects, Draw renders
                    // its scene into the program-wide target rather than one this level owns.
                    blurTarget[0] = BlazingBalls.stdRenderTarget;
                    blurTarget[1] = BlazingBalls.stdRenderTarget;
                    currentFrame[0] = BlazingBalls.stdTex2D;
                    currentFrame[1] = BlazingBalls.stdTex2D;
                    previousFrame[0] = BlazingBalls.stdTex2D;
                    previousFrame[1] = BlazingBalls.stdTex2D;
                    success = true;
                }
                catch
                {
                    success = false;
                    System.Diagnostics.Trace.WriteLine("rendertarget creation exception CAUGHT!");
                }
            }
            System.Diagnostics.Trace.WriteLine("Done!");

            System.Diagnostics.Trace.WriteLine("Loading ripple postpro shader...");
            screenRipple = Content.Load<Effect>("Shaders\\PostProcessRipple");
            System.Diagnostics.Trace.WriteLine("Done!");

            System.Diagnostics.Trace.WriteLine("Starting music...");
            // Music starts as soon as content is loaded, which happens during Initialize.
            BlazingBalls.soundEngine.StartMusic();
            System.Diagnostics.Trace.WriteLine("Done!");

            base.LoadContent();
        }
        /// <summary>
        /// Allows the level to run logic such as updating the simulation and handling input
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            // Runs once per frame and branches three ways. The first pass after a (re)start
            // chooses the level and returns. While paused, only the pausing controller drives the
            // menu. Otherwise every player goes through countdown, input, ball contact, block
            // collision, physics integration, deaths, coins and extra lives, in that order. Edge
            // detection throughout compares currentGamePadState with lastGamePadState, so the
            // order of the shifts that refresh those two states decides which presses are seen.
            base.Update(gameTime);
            //Update variables used to call methods and the Sound Engine
            BlazingBalls.soundEngine.Update(gameTime);

            // Each pop-up drifts and fades by its own Update, and its currentColour falls toward
            // 0.
            foreach (FallingText text in fallingText)
            {
                text.Update();
            }

            //Remove falling text bits when compeltely faded
            int removeSelect = -1;
            // Only the last index found below the fade threshold is kept, so at most one faded
            // pop-up is removed per update. Any others go on later frames.
            for(int i = 0; i < fallingText.Count; i++)
            {
                if (fallingText[i].currentColour < 0.001)
                {
                    removeSelect = i;
                }
            }

            if (removeSelect > -1)
            {
                fallingText.RemoveAt(removeSelect);
            }

            // Turns at 0.5 radians per second and wraps from just past π to -π. A full turn takes
            // about 12.6 seconds, and every coin shares this angle.
            coinRotation += (float)gameTime.ElapsedGameTime.TotalSeconds * 0.5f;
            if (coinRotation > Math.PI)
                coinRotation = -(float)Math.PI;

            //Sets the current level and works out if the player has played it yet
            if (currentLevel == -1)
            {
                // A startingLevel of 0 lifts currentLevel from -1 to 0; any other value is used
                // directly. A level past 19, or past 3 in trial mode, resets to 0: for example,
                // starting at 5 in trial mode gives level 0.
                if (startingLevel == 0)
                    currentLevel++;
                if (startingLevel != 0)
                    currentLevel = startingLevel;
                if (currentLevel > 19 || (Guide.IsTrialMode && currentLevel > 3))
                    currentLevel = 0;

                // Every player starts on the chosen level with a multiplayer flag and its own
                // index. The return then skips input and physics for this frame.
                gameLevel.SetLevel(currentLevel);
                for (int i = 0; i < numberOfPlayers; i++)
                {
                    bool multiplayer = false;
                    if (numberOfPlayers > 1) multiplayer = true;
                    players[i].StartLevel(multiplayer, i);
                }

                return;
            }

            //Each menu option has an inactive/active colour so here we check if it's been activated
            for (int i = 0; i < pauseMenu.Count; i++)
            {
                // Tile targets are refreshed every update, paused or not, but the tiles only move
                // toward them while paused, because tile.Update is called only there.
                if (!windingDown)
                {
                    if (i != currentMenuItem)
                    {
                        pauseMenu[i].targetScreenPos = pauseMenu[i].inactiveScreenPos;
                        pauseMenu[i].targetColour = pauseMenu[i].inactiveColour;
                    }
                    if (i == currentMenuItem)
                    {
                        pauseMenu[i].targetScreenPos = pauseMenu[i].activeScreenPos;
                        pauseMenu[i].targetColour = pauseMenu[i].activeColour;
                    }
                }

                if (windingDown)
                {
                    if (i != currentMenuItem)
                    {
                        pauseMenu[i].targetScreenPos = pauseMenu[i].dismissedScreenPos;
                        pauseMenu[i].targetColour = pauseMenu[i].inactiveColour;
                    }
                    if (i == currentMenuItem)
                    {
                        pauseMenu[i].targetScreenPos = pauseMenu[i].chosenScreenPos;
                        pauseMenu[i].targetColour = pauseMenu[i].activeColour;
                    }
                }
            }

            //If we're paused figure out how that particular player is interacting
            //with the menu and respond accordingly
            if (gamePaused)
            {
                // Each tile animates toward its target position and colour set above.
                foreach (MenuTile tile in pauseMenu)
                {
                    tile.Update();

                    if (!Guide.IsTrialMode)
                        tile.buttonXaction = "";
                }
                for (int i = 0; i < numberOfPlayers; i++)
                {
                    // Every pad is shifted even when it cannot act, so presses made during the
                    // pause are not seen again as new edges after unpausing.
                    players[i].lastGamePadState = players[i].currentGamePadState;
                    players[i].currentGamePadState = GamePad.GetState(players[i].controller);

                    if(gamePausedBy == players[i].controller)
                    {
                        //Select menu items
                        if ((players[i].currentGamePadState.IsButtonDown(Buttons.DPadDown) && players[i].lastGamePadState.IsButtonUp(Buttons.DPadDown)) ||
                            (players[i].currentGamePadState.IsButtonDown(Buttons.LeftThumbstickDown) && players[i].lastGamePadState.IsButtonUp(Buttons.LeftThumbstickDown)))
                        {
                            // Moves down one item per new press, stopping at the last item with no
                            // wrap.
                            currentMenuItem = currentMenuItem + 1;
                            if (currentMenuItem >= pauseMenu.Count)
                                currentMenuItem = pauseMenu.Count - 1;
                        }
                        if ((players[i].currentGamePadState.IsButtonDown(Buttons.DPadUp) && players[i].lastGamePadState.IsButtonUp(Buttons.DPadUp)) ||
                            (players[i].currentGamePadState.IsButtonDown(Buttons.LeftThumbstickUp) && players[i].lastGamePadState.IsButtonUp(Buttons.LeftThumbstickUp)))
                        {
                            // Moves up one item per new press, stopping at 0.
                            currentMenuItem = currentMenuItem - 1;
                            if (currentMenuItem < 0)
                                currentMenuItem = 0;
                        }

                        //From the menu we can leave by pressing start this same way
                        if (players[i].currentGamePadState.IsButtonDown(Buttons.Start) && players[i].lastGamePadState.IsButtonUp(Buttons.Start))
                        {
                            // Start closes the menu. Because gamePaused is now false, the gameplay
                            // branch below runs in this same update. The state is read again so
                            // last and current both show Start held going into it.
                            gamePausedBy = players[i].controller;
                            gamePaused = false;
                            BlazingBalls.soundEngine.UnMute();
                            players[i].lastGamePadState = players[i].currentGamePadState;
                            players[i].currentGamePadState = GamePad.GetState(players[i].controller);
                        }
                        // B closes the menu the same way Continue does.
                        if (players[i].currentGamePadState.IsButtonDown(Buttons.B) && players[i].lastGamePadState.IsButtonUp(Buttons.B))
                        {
                            gamePausedBy = players[i].controller;
                            gamePaused = false;
                            BlazingBalls.soundEngine.UnMute();
                        }

                        //Execute the item chosen!
                        if (players[i].currentGamePadState.IsButtonUp(Buttons.A) && players[i].lastGamePadState.IsButtonDown(Buttons.A))
                        {
                            //Continue
                            if (currentMenuItem == 0)
                            {
                                // The A action fires on release (up now, down last frame), while
                                // menu movement and Start act on press.
                                gamePaused = false;
                                BlazingBalls.soundEngine.UnMute();
                            }

                            //Back to top menu
                            if (currentMenuItem == 1)
                            {
                                // Hiding and disabling the component stops XNA from calling its
                                // Update and Draw. The sound engine is unmuted before Kill is
                                // called.
                                Visible = false;
                                Enabled = false;
                                BlazingBalls.soundEngine.UnMute();
                                BlazingBalls.soundEngine.Kill();
                            }
                        }
                    } 
                }
            }

            //This is what happens when we're actually playing the damn game..
            if (!gamePaused)
            {
                // An open system guide pauses the game, and player one's controller owns the menu.
                if(Guide.IsVisible)
                {
                    gamePaused = true;
                    gamePausedBy = players[0].controller;
                }

                //Check if every ball on the level has finished on target so we can move on
                int finish = 0;
                // A player counts as finished when the ball is out of their control, forward speed
                // has dropped (Z velocity above -5, since forward is -Z), and the time bonus
                // count-up has set tidyComplete.
                for (int i = 0; i < numberOfPlayers; i++)
                {
                    if (!players[i].controllingBall && 
                            players[i].ballVelocity.Z > -5 && 
                                players[i].tidyComplete)
                        finish++;
                }

                // Advances only when every player has finished and the game is not over. The level
                // number wraps like on the first pass, all players restart, and the return skips
                // the rest of this update.
                if (finish == numberOfPlayers && !playingGameOver)
                {
                    currentLevel++;
                    if (currentLevel > 19 || (currentLevel > 3 && Guide.IsTrialMode))
                    {
                        currentLevel = 0;
                    }

                    gameLevel.SetLevel(currentLevel);
                    for (int i = 0; i < numberOfPlayers; i++)
                    {
                        bool multiplayer = false;
                        if (numberOfPlayers > 1) multiplayer = true;
                        players[i].StartLevel(multiplayer, i);
                    }
                    return;
                }
                else
                {
                    // Once the five-second game-over period ends, players and gameLevel are
                    // dropped and the component switches off. The return stops the loop below from
                    // indexing the null array.
                    if (playingGameOver && gameOverFinish <= DateTime.Now)
                    {
                        players = null;
                        Visible = false;
                        Enabled = false;
                        gameLevel = null;
                        return;
                    }
                }
                for (int i = 0; i < numberOfPlayers; i++)
                {
                    // The score before this update, compared at the end of the loop to launch a
                    // pop-up and test for an extra life.
                    int oldscore = players[i].score;

                    // A player with no lives gets one 10-second restart window. The pad states
                    // read here are last update's, because this player's refresh comes further
                    // down.
                    if (players[i].lives == 0)
                    {
                        if (!players[i].awaitingRestart)
                        {
                            players[i].awaitingRestart = true;
                            players[i].restartTimer = TimeSpan.FromSeconds(10);
                        }

                        if (players[i].awaitingRestart)
                        {
                            // Counts down by frame time. Once it reaches zero the window closes,
                            // and the game-over test further down can count this player.
                            players[i].restartTimer = players[i].restartTimer - gameTime.ElapsedGameTime;

                            if (players[i].restartTimer > TimeSpan.Zero)
                            {
                                // A new A press inside the window restarts the player on the same
                                // level with score 0 and 2 lives.
                                if (players[i].currentGamePadState.Buttons.A == ButtonState.Pressed)
                                {
                                    if (players[i].lastGamePadState.Buttons.A == ButtonState.Released)
                                    {
                                        players[i].score = 0;
                                        players[i].lives = 2;
                                        players[i].awaitingRestart = false;
                                        players[i].restartTimer = TimeSpan.Zero;
                                        bool multiplayer = false;
                                        if (numberOfPlayers > 1) multiplayer = true;
                                        players[i].Reset(multiplayer, i);
                                    }
                                }
                                // In single player, B ends the window at once, so the game-over
                                // sequence starts on this update's check.
                                if (players[i].currentGamePadState.Buttons.B == ButtonState.Pressed)
                                {
                                    if (players[i].lastGamePadState.Buttons.B == ButtonState.Released)
                                        if (numberOfPlayers == 1)
                                            players[i].restartTimer = TimeSpan.Zero;
                                }
                            }
                        }
                    }

                    if (players[i].lives > 0)
                    {
                        // The right stick's Y is subtracted from camera height every update, so
                        // pushing up lowers the height.
                        players[i].Camera.Height += -players[i].currentGamePadState.ThumbSticks.Right.Y;
                    }

                    if (players[i].engageLevel > DateTime.Now && players[i].lives > 0)
                    {
                        // engageLevel is the moment control begins. The whole seconds of the
                        // remaining span choose which call-out to play: 2.4 seconds left gives 2
                        // and plays PlayTwo. Each call-out plays once, guarded by its flag.
                        TimeSpan countDown = players[i].engageLevel - DateTime.Now;
                        int countDownNumber = Math.Abs(countDown.Seconds);

                        if (countDownNumber == 3 && !players[i].three)
                        {
                            players[i].three = true;
                            BlazingBalls.soundEngine.PlayThree();
                        }

                        if (countDownNumber == 2 && !players[i].two)
                        {
                            players[i].two = true;
                            BlazingBalls.soundEngine.PlayTwo();
                        }

                        if (countDownNumber == 1 && !players[i].one)
                        {
                            players[i].one = true;
                            BlazingBalls.soundEngine.PlayOne();
                        }

                        if (countDownNumber == 0 && !players[i].go)
                        {
                            players[i].go = true;
                            BlazingBalls.soundEngine.PlayGo();
                        }
                    }

                    // && binds tighter than ||. Control is therefore withheld during an unfinished
                    // level's countdown, and also whenever the player has no lives.
                    if (!players[i].levelCompleted && players[i].engageLevel > DateTime.Now || players[i].lives < 1)
                        players[i].controllingBall = false;
                    // Control resumes once the countdown has passed for a living player whose
                    // level is not completed. After the finish block, levelCompleted keeps control
                    // off.
                    if (!players[i].levelCompleted && players[i].engageLevel <= DateTime.Now && players[i].lives > 0)
                        players[i].controllingBall = true;

                    // This is the refresh that all press checks below compare against.
                    players[i].lastGamePadState = players[i].currentGamePadState;
                    players[i].currentGamePadState = GamePad.GetState(players[i].controller);

                    // A new Start press pauses, records the owner and mutes sound. The state is
                    // re-read so the menu branch on the next update does not take this press as an
                    // unpause.
                    if (players[i].currentGamePadState.IsButtonDown(Buttons.Start))
                    {
                        if (players[i].lastGamePadState.IsButtonUp(Buttons.Start))
                        {
                            gamePausedBy = players[i].controller;
                            gamePaused = true;
                            BlazingBalls.soundEngine.Mute();
                            players[i].lastGamePadState = players[i].currentGamePadState;
                            players[i].currentGamePadState = GamePad.GetState(players[i].controller);
                        }
                    }

                    if (players[i].currentGamePadState.IsButtonDown(Buttons.Back))
                    {
                        if (players[i].lastGamePadState.IsButtonUp(Buttons.Back))
                        {
                            // Back cycles the camera distance index 0, 1, 2, then back to 0.
                            players[i].selectedViewOffset++;
                            if (players[i].selectedViewOffset > 2)
                                players[i].selectedViewOffset = 0;
                        }
                    }

                    // A disconnected pad pauses the game and makes that pad the menu owner.
                    if (!players[i].currentGamePadState.IsConnected)
                    {
                        gamePaused = true;
                        gamePausedBy = players[i].controller;
                    }

                    // The Player's own per-frame update runs here, before the ball, block and coin
                    // checks below use its position and velocity.
                    players[i].Update();

                    // This two-player contact test sits inside the per-player loop, so it runs
                    // once for each player in an update. It applies only while both balls are
                    // alive.
                    if (numberOfPlayers > 1)
                    {
                        if (players[0].lives > 0 && players[1].lives > 0)
                        {
                            p1.Center = players[0].ballPosition;
                            p1.Radius = 8;
                            p2.Center = players[1].ballPosition;
                            p2.Radius = 8;

                            if (p1.Intersects(p2))
                            {
                                collisRecurse = 0;
                                // Estimates of each ball's position one velocity step before and
                                // after now. vC0 is the relative start offset, and vC1 works out
                                // to twice the difference of the two velocities.
                                Vector3 v0c0 = players[0].ballPosition - players[0].ballVelocity;
                                Vector3 v1c0 = players[1].ballPosition - players[1].ballVelocity;
                                Vector3 v0c1 = players[0].ballPosition + players[0].ballVelocity;
                                Vector3 v1c1 = players[1].ballPosition + players[1].ballVelocity;

                                Vector3 vC0 = v0c0 - v1c0;
                                Vector3 vC1 = v0c1 - v0c0 - (v1c1 - v1c0);

                                // ab is the product of the two lengths, and a and b are their
                                // squares.
                                float ab = vC0.Length() * vC1.Length();
                                float numerator = ab * ab;
                                float a = vC0.LengthSquared();
                                float b = vC1.LengthSquared();

                                // (4*4)*(4*4) is 256, used as the squared-distance term.
                                float cSquared = (4 * 4) * (4 * 4);
                                // The step factor comes from the relative offset and motion. For
                                // example, |vC0| = 10 and |vC1| = 2 give ab = 20, a = 100, b = 4,
                                // so pre = (20 - √(400 + 624)) / 4 = -3.
                                float pre = (ab - (float)Math.Sqrt(numerator - (b * (a - cSquared)))) / b;

                                // Both test spheres step along their velocities scaled by pre and
                                // frame time until they stop overlapping, for at most 10 steps.
                                // The separated centres are then written back to the balls.
                                while (p1.Intersects(p2) && collisRecurse < 10)
                                {
                                    p1.Center -= players[0].ballVelocity * (pre * (float)gameTime.ElapsedGameTime.TotalSeconds);
                                    p2.Center -= players[1].ballVelocity * (pre * (float)gameTime.ElapsedGameTime.TotalSeconds);
                                    collisRecurse++;
                                }
                                players[0].ballPosition = p1.Center;
                                players[1].ballPosition = p2.Center;
                                // The impact point is midway between the separated balls, and each
                                // player's sparks spawn there. The cap is 30 / numberOfPlayers,
                                // which is 15 per player in split screen.
                                Vector3 collPoint = players[0].ballPosition + (players[1].ballPosition - players[0].ballPosition) / 2;
                                if (players[0].fireworks.Count < (30 / numberOfPlayers))
                                {
                                    AddFirework(new Firework(ParticleBlendMode.Additive, firepart, collPoint, 0.01f, 0.002f, 0.001f, Color.White, Vector3.Zero), 0);
                                }
                                if (players[1].fireworks.Count < (30 / numberOfPlayers))
                                {
                                    AddFirework(new Firework(ParticleBlendMode.Additive, firepart, collPoint, 0.01f, 0.002f, 0.001f, Color.White, Vector3.Zero), 1);
                                }

                                //http://stackoverflow.com/questions/27992979/2d-equal-mass-elastic-collision-calculation
                                Vector3 v = players[0].ballVelocity - players[1].ballVelocity;
                                // Equal-mass exchange along the centre line. Only X and Z of the
                                // normal are scaled by the dot product before it is moved from
                                // ball one to ball two. For a head-on hit with velocities (10,0,0)
                                // and (-10,0,0) and a normal of (-1,0,0), dot is -20 and the balls
                                // leave at (-10,0,0) and (10,0,0), swapping velocities.
                                Vector3 xNorm = Vector3.Normalize(players[0].ballPosition - players[1].ballPosition);
                                float dot = Vector3.Dot(v, xNorm);
                                xNorm.X *= dot;
                                xNorm.Z *= dot;
                                players[0].ballVelocity -= xNorm;
                                players[1].ballVelocity += xNorm;
                            }
                        }
                    }

                    // Sparks are updated with this player's viewport, projection and view, so each
                    // player's particles belong to that player's view only.
                    foreach (Firework item in players[i].fireworks)
                    {
                        item.Update(gameTime, players[i].gameViewPort, players[i].Camera.Projection, players[i].Camera.View, players[i].gameViewPort.X);
                    }

                    // Removes particles flagged killMe. After a removal the index is reset and the
                    // scan continues.
                    for (int j = 0; j < players[i].fireworks.Count; j++)
                    {
                        if (players[i].fireworks[j].killMe)
                        {
                            players[i].fireworks.RemoveAt(j);
                            j = 0;
                        }
                    }

                    //This bit gets the elapsed time, shows it on screen as a score then increases the timer to fool the player...
                    if (!players[i].controllingBall && !players[i].tidyComplete && players[i].engageLevel <= DateTime.Now && players[i].lives > 0)
                    {
                        // The time bonus after crossing the finish: every 10 ms of real time adds
                        // 25 points and moves levelElapsed on by 500 ms, until less than 0.2 s of
                        // par time is left. With 10 s left that is 20 steps, worth 500 points,
                        // taking at least 200 ms.
                        TimeSpan elapsed = players[i].levelElapsed;
                        TimeSpan rem = gameLevel.parTime - elapsed;

                        if (rem.TotalSeconds > 0.2 && players[i].nextScoreIncrease < DateTime.Now)
                        {
                            players[i].score = players[i].score + 25;
                            players[i].levelElapsed = players[i].levelElapsed + TimeSpan.FromMilliseconds(500);
                            players[i].nextScoreIncrease = DateTime.Now + TimeSpan.FromMilliseconds(10);
                            BlazingBalls.soundEngine.PlayScoreAdd();
                        }
                        // Marks the count-up as done, which the level-finished test at the top of
                        // gameplay needs.
                        if (rem.TotalSeconds < 0.2)
                        {
                            players[i].tidyComplete = true;
                            BlazingBalls.soundEngine.PlayCoins();
                        }
                    }

                    //This bit adds fireworks trailing when we're going blue or red...
                    if (players[i].addFire)
                    {
                        // Trailing sparks follow the ball's position and velocity until
                        // addFireUntil passes, then the flag clears.
                        if (players[i].addFireUntil > DateTime.Now)
                        {
                            if (players[i].fireworks.Count < (30 / numberOfPlayers))
                            {
                                AddFirework(new Firework(ParticleBlendMode.Additive, firepart, players[i].ballPosition, 0.003f, 0.002f, 0.003f, Color.White, players[i].ballVelocity), i);
                            }
                        }
                        else
                        {
                            players[i].addFire = false;
                        }
                    }


                    //Level elapsed TimeSpan has to be increased each frame - this prevents it being set but at the same time frees it up
                    if (players[i].controllingBall)
                    {
                        // Level time advances only while the player steers, so countdowns, pauses
                        // and the finish run-out don't count against par.
                        players[i].levelElapsed += gameTime.ElapsedGameTime;
                    }

                    //From the Ball's position grab which block it's on!
                    currentRow = Math.Abs((int)players[i].ballPosition.Z - 20) / 20;
                    // Grid rows are 20 units deep along -Z, and columns are 20 wide, with column
                    // index rising as X falls. Integer division truncates toward zero: Z = -105
                    // gives row |-125| / 20 = 6. X = 0 gives column 2, X = 45 gives 0, and X = -45
                    // gives 4.
                    currentCol = 4 - ((int)(players[i].ballPosition.X + 50) / 20);
                    //I added this because of a bug in the above calc that was setting the column to 4 when the ball
                    //hit the edge of the last block. Really seemed to be an edge condition problem (think that's what it's 
                    //called!) - this should work.
                    if(players[i].ballPosition.X <= -50)
                    {
                        // From X = -50 and below, the column moves up by one to 5 or more, outside
                        // the 0 to 4 range the block checks accept.
                        currentCol++;
                    }
                    //This tells us whether or not to apply gravity
                    bool applyGravity = true;

                    //If we're on a block for slippy bounce
                    playerSphere.Center = players[i].ballPosition;
                    // A radius of 12 is used for landing on a block's top. The side checks further
                    // down use 10.
                    playerSphere.Radius = 12;
                    // A space or '.' in the row string is a gap, so the ball stands on a block
                    // only for any other character in columns 0 to 4.
                    if (currentCol > -1 && currentCol < 5 && gameLevel.levelMap[currentRow].block.Substring(currentCol, 1) != " " && gameLevel.levelMap[currentRow].block.Substring(currentCol, 1) != ".")
                    { 
                        // A jump needs a new A press while the ball is low over a block (0 < Y <
                        // 14) and under control. Downward speed is cancelled before the 200 upward
                        // push.
                        if (players[i].ballPosition.Y < 14 && players[i].ballPosition.Y > 0)
                            if (players[i].controllingBall)
                                if (players[i].currentGamePadState.IsButtonDown(Buttons.A))
                                    if(players[i].lastGamePadState.IsButtonUp(Buttons.A))
                                    {
                                        if (players[i].ballVelocity.Y < 0)
                                            players[i].ballVelocity.Y = 0;
                                        players[i].ballVelocity = players[i].ballVelocity + Vector3.Up * 200;
                                        BlazingBalls.soundEngine.PlayABounce();
                                    }

                        // A 40 x 40 footprint centred on the block's translation, flat at its
                        // height.
                        currentBox.Min = gameLevel.levelMap[currentRow].world[currentCol].Translation + (Vector3.Forward * 20 + Vector3.Left * 20);
                        currentBox.Max = gameLevel.levelMap[currentRow].world[currentCol].Translation + (Vector3.Backward * 20 + Vector3.Right * 20);

                        // On contact, gravity is skipped this update, the ball sits at Y 6.5, and
                        // a falling ball bounces back up with 65% of its speed: -100 becomes 65.
                        if(playerSphere.Intersects(currentBox))
                        {
                            applyGravity = false;
                            players[i].ballPosition.Y = 6.5f;
                            if (players[i].ballVelocity.Y < 0)
                                players[i].ballVelocity.Y *= -0.65f;
                            //There are special colours in Blazing balls - a BOUNCEY BLUE block, a FORWARD GREEN block and a REVERSING PURPLE block
                            //All of which give us some vertical/forward velocity and colour the light from the ball accordingly :)
                            if (gameLevel.levelMap[currentRow].block.Substring(currentCol, 1) == "B" || gameLevel.levelMap[currentRow].block.Substring(currentCol, 1) == "b")
                            {
                                // Blue sets vertical speed to 200 outright, whatever it was, and
                                // lights a 250 ms fire trail.
                                players[i].ballVelocity.Y = 200;
                                players[i].addFire = true;
                                players[i].addFireUntil = DateTime.Now + new TimeSpan(0, 0, 0, 0, 250);
                                players[i].ColouredLight = Color.Blue.ToVector3();
                                BlazingBalls.soundEngine.PlayBounce();
                            }
                            if (gameLevel.levelMap[currentRow].block.Substring(currentCol, 1) == "G" || gameLevel.levelMap[currentRow].block.Substring(currentCol, 1) == "g")
                            {
                                // Green adds 300 of forward (-Z) speed and sets a small hop of
                                // 100.
                                players[i].ballVelocity += Vector3.Forward * 300;
                                players[i].ballVelocity.Y = 100;
                                players[i].addFire = true;
                                players[i].addFireUntil = DateTime.Now + new TimeSpan(0, 0, 0, 0, 250);
                                players[i].ColouredLight = Color.Green.ToVector3();
                                BlazingBalls.soundEngine.PlayWarp();
                            }
                            if (gameLevel.levelMap[currentRow].block.Substring(currentCol, 1) == "P" || gameLevel.levelMap[currentRow].block.Substring(currentCol, 1) == "p")
                            {
                                //add jump and bounce off velocity (to direccion/remove velocity to position)
                                players[i].ballVelocity.Z = -players[i].ballVelocity.Z;
                                // After the reversal, for example -400 becoming +400, a hop of 75
                                // and a 50 ms trail are added.
                                players[i].ballVelocity.Y = 75;
                                players[i].addFire = true;
                                players[i].addFireUntil = DateTime.Now + new TimeSpan(0, 0, 0, 0, 50);
                                players[i].ColouredLight = Color.Purple.ToVector3();
                                BlazingBalls.soundEngine.PlayReverse();
                            }
                        }   
                    }

                    //This next section is for if we're NOT in the air or about to hit another block - we then look for sides to impact on!
                    playerSphere.Center = players[i].ballPosition;
                    // The side checks run only once the ball has dropped below Y 5, beneath the
                    // block tops where it can touch a block's side.
                    playerSphere.Radius = 10;
                    if (players[i].ballPosition.Y < 5)
                    {
                        // The box spans from the next row, which lies further along -Z, back to
                        // this row. The ball is pushed toward +Z in 0.02 steps until it clears the
                        // box, as long as it is still below Y 5.
                        if (currentCol > -1 && currentCol < 5 && gameLevel.levelMap[currentRow + 1].block.Substring(currentCol, 1) != " " && gameLevel.levelMap[currentRow + 1].block.Substring(currentCol, 1) != ".")
                        {
                            aheadBox = new BoundingBox();
                            aheadBox.Min = gameLevel.levelMap[currentRow + 1].world[currentCol].Translation + (Vector3.Forward * 10 + Vector3.Left * 10);
                            aheadBox.Max = gameLevel.levelMap[currentRow].world[currentCol].Translation + (Vector3.Backward * 10 + Vector3.Right * 10);
                            while (playerSphere.Intersects(aheadBox) && players[i].ballPosition.Y < 5)
                            {
                                players[i].ballPosition = players[i].ballPosition + Vector3.Backward * 0.02f;
                                playerSphere.Center = players[i].ballPosition;
                                playerSphere.Radius = 10;
                            }
                        }

                        playerSphere.Center = players[i].ballPosition;
                        playerSphere.Radius = 10;
                        // Column currentCol - 1 lies at larger X, so the ball is nudged and then
                        // pushed toward -X (Vector3.Left), away from that block. The range 1 to 5
                        // keeps the Substring index between 0 and 4.
                        if (currentCol > 0 && currentCol < 6 && gameLevel.levelMap[currentRow].block.Substring(currentCol - 1, 1) != " " && gameLevel.levelMap[currentRow].block.Substring(currentCol - 1, 1) != ".")
                        {
                            leftBox = new BoundingBox();
                            leftBox.Min = gameLevel.levelMap[currentRow].world[currentCol - 1].Translation + (Vector3.Forward * 10 + Vector3.Left * 10);
                            leftBox.Max = gameLevel.levelMap[currentRow].world[currentCol - 1].Translation + (Vector3.Backward * 10 + Vector3.Right * 10);
                            if (playerSphere.Intersects(leftBox) && players[i].ballPosition.Y < 5) 
                                players[i].ballVelocity = players[i].ballVelocity + (Vector3.Left * 4);

                            if (playerSphere.Intersects(leftBox) && players[i].ballPosition.Y < 5)
                                while (playerSphere.Intersects(leftBox))
                                {
                                    players[i].ballPosition = players[i].ballPosition + Vector3.Left * 0.02f;
                                    playerSphere.Center = players[i].ballPosition;
                                    playerSphere.Radius = 10;
                                }
                        }

                        playerSphere.Center = players[i].ballPosition;
                        playerSphere.Radius = 10;
                        // Column currentCol + 1 lies at smaller X, so the ball is nudged and
                        // pushed toward +X. The range -1 to 3 keeps the neighbour index between 0
                        // and 4.
                        if (currentCol < 4 && currentCol > -2 && gameLevel.levelMap[currentRow].block.Substring(currentCol + 1, 1) != " " && gameLevel.levelMap[currentRow].block.Substring(currentCol + 1, 1) != ".")
                        {
                            rightBox = new BoundingBox();
                            rightBox.Min = gameLevel.levelMap[currentRow].world[currentCol + 1].Translation + (Vector3.Forward * 10 + Vector3.Left * 10);
                            rightBox.Max = gameLevel.levelMap[currentRow].world[currentCol + 1].Translation + (Vector3.Backward * 10 + Vector3.Right * 10);
                            if (playerSphere.Intersects(rightBox) && players[i].ballPosition.Y < 5) 
                                players[i].ballVelocity = players[i].ballVelocity + (Vector3.Right * 4);

                            if (playerSphere.Intersects(rightBox) && players[i].ballPosition.Y < 5)
                                while (playerSphere.Intersects(rightBox))
                                {
                                    players[i].ballPosition = players[i].ballPosition + Vector3.Right * 0.02f;
                                    playerSphere.Center = players[i].ballPosition;
                                    playerSphere.Radius = 10;
                                }
                        }

                    }

                    // Set to -1 on cyan blocks or '.' gaps, which flips left-right steering for
                    // this update.
                    int forwardMark = 1;

                    //Read the color of the block under the ball to determine how to treat the ball in terms of gravity
                    if (currentCol > -1 && currentCol < 5)
                    {
                        if (gameLevel.levelMap[currentRow].block.Substring(currentCol, 1) == "Y" || gameLevel.levelMap[currentRow].block.Substring(currentCol, 1) == "y")
                        {
                            players[i].ColouredLight = Color.Gold.ToVector3();
                            // On yellow, ripple rises by 0.25 while below 3.5, then every update
                            // loses 0.02, a net gain of 0.23 per update. After leaving yellow, a
                            // value of 3.5 takes 175 updates to fade to 0.
                            if (rippleAmount[i] < 3.5f) rippleAmount[i] += 0.25f;
                        }

                        rippleAmount[i] -= 0.02f;
                        if (rippleAmount[i] < 0) rippleAmount[i] = 0;

                        //Calculate forward acceleration
                        if (gameLevel.levelMap[currentRow].block.Substring(currentCol, 1) == "C" || gameLevel.levelMap[currentRow].block.Substring(currentCol, 1) == "c" || gameLevel.levelMap[currentRow].block.Substring(currentCol, 1) == ".")
                        {
                            forwardMark = -1;
                            players[i].ColouredLight = Color.Cyan.ToVector3();
                        }

                        // Normal drag multiplies velocity by 0.992 per update while steering. Red
                        // drops this to 0.93, which leaves about 48% of the speed after 10
                        // updates.
                        if (players[i].controllingBall) players[i].drag = 0.992f;
                        if (gameLevel.levelMap[currentRow].block.Substring(currentCol, 1) == "R" || gameLevel.levelMap[currentRow].block.Substring(currentCol, 1) == "r")
                        {
                            players[i].drag = 0.93f;
                            players[i].ColouredLight = Color.Red.ToVector3();
                        }

                        //Check if we're on the finish line!
                        if (gameLevel.levelMap[currentRow].block.Substring(currentCol, 1) == "F")
                        {
                            // Crossing the finish ends control and records the finish time. Drag
                            // of 0.98 lets the ball coast to a stop, which the finished test
                            // needs.
                            players[i].controllingBall = false;
                            players[i].levelFinished = DateTime.Now;
                            players[i].levelCompleted = true;
                            players[i].drag = 0.98f;
                            // The celebration spawns 800 units past column 3 of the last row. It
                            // is green if the player beat par and red otherwise, and it is added
                            // directly, outside the spark cap.
                            Vector3 archPos = gameLevel.levelMap[gameLevel.levelMap.Count - 1].world[3].Translation + Vector3.Forward * 800;
                            if (players[i].levelElapsed < gameLevel.parTime)
                            {
                                players[i].fireworks.Add(new Firework(ParticleBlendMode.Additive, firepart, archPos, 0.0f, 3, 0.0004f, Color.Green, Vector3.Up * 5));
                            }
                            if (players[i].levelElapsed >= gameLevel.parTime)
                            {
                                players[i].fireworks.Add(new Firework(ParticleBlendMode.Additive, firepart, archPos, 0.0f, 3, 0.0004f, Color.Red, Vector3.Up * 5));
                            }
                        }
                    }

                    // Gravity takes 9.8 per update, not scaled by frame time, and only when the
                    // ball is not resting on a block.
                    if (applyGravity)
                        players[i].ballVelocity.Y -= 9.8f;
                    players[i].ballVelocity = players[i].ballVelocity * players[i].drag;
                    // Sideways speed is divided by 1.3 each update after drag. An X speed of 130
                    // becomes 130 × 0.992 / 1.3 ≈ 99.2.
                    players[i].ballVelocity.X = players[i].ballVelocity.X / 1.3f;
                    // Position moves by velocity times frame time, and X is then clamped to the
                    // range -75 to 75.
                    players[i].ballPosition = players[i].ballPosition + players[i].ballVelocity * (float)gameTime.ElapsedGameTime.TotalSeconds;
                    if (players[i].ballPosition.X < -75)
                    {
                        players[i].ballPosition.X = -75;
                    }
                    if (players[i].ballPosition.X > 75)
                    {
                        players[i].ballPosition.X = 75;
                    }
                    //Draginess and forcewards propogation!
                    Vector3 normalVelocity = players[i].ballVelocity;
                    // The heading is horizontal velocity only, so bouncing does not tilt the
                    // ball's forward axis.
                    normalVelocity.Y = 0;
                    players[i].ballDirection = normalVelocity;
                    players[i].ballDirection.Y = 0;
                    players[i].ballDirection.Normalize();

                    // The roll axis lies flat and at right angles to the heading.
                    Vector3 axis = Vector3.Cross(players[i].ballDirection, Vector3.Up);
                    Vector3 posNoY = players[i].ballPosition;
                    posNoY.Y = 0;
                    // The roll angle comes from the ball's flat distance from the world origin
                    // divided by 15, in radians: a ball at Z = -300 on the centre line gives 20.
                    Matrix R = Matrix.Identity * Matrix.CreateFromAxisAngle(-axis, posNoY.Length() / 15);
                    players[i].ballDirection = Vector3.TransformNormal(players[i].ballDirection, R);
                    players[i].right = Vector3.TransformNormal(players[i].right, R);

                    // The basis is rebuilt by cross products so forward, up and right stay unit
                    // length and at right angles before they fill the world matrix.
                    players[i].ballDirection.Normalize();
                    players[i].right.Normalize();
                    players[i].up = Vector3.Cross(players[i].right, players[i].ballDirection);
                    players[i].up.Normalize();
                    players[i].right = Vector3.Cross(players[i].ballDirection, players[i].up);
                    players[i].right.Normalize();

                    // This matrix places and orients the ball model when Draw renders it.
                    players[i].world = Matrix.Identity;
                    players[i].world.Translation = players[i].ballPosition;
                    players[i].world.Forward = players[i].ballDirection;
                    players[i].world.Up = players[i].up;
                    players[i].world.Right = players[i].right;

                    // The camera follows half the ball's X at its own height, offset in Z by the
                    // chosen distance. A ball at X 40, Z -1000 with offset 300 gives (20, Height,
                    // -700).
                    players[i].Camera.Update(new Vector3(players[i].ballPosition.X / 2, players[i].Camera.Height, players[i].ballPosition.Z + cameraOffset[players[i].selectedViewOffset]), 12, false, cameraOffset[players[i].selectedViewOffset]);

                    //Make sure we can actually control the ball before changin velocity!   
                    if (players[i].controllingBall)
                    {
                        if (players[i].lives > 0)
                        {
                            // Full left-stick X adds 30 to X speed per update, reversed on cyan.
                            players[i].ballVelocity.X = players[i].ballVelocity.X + 30 * forwardMark * (players[i].currentGamePadState.ThumbSticks.Left.X);

                            // Forward push works only below 700 of forward speed and only for
                            // upward stick. Math.Max discards pulling back, and full stick adds
                            // -60 per update.
                            if (players[i].ballVelocity.Z > -700)
                            {
                                players[i].ballVelocity.Z = players[i].ballVelocity.Z + -(Math.Max(0, (players[i].currentGamePadState.ThumbSticks.Left.Y * 60)));
                            }
                        }
                    }

                    //Speed up or slow down the forward movement of the ball a little each update
                    if (players[i].controllingBall)
                    {
                        // Past 3900 of forward speed the ball is slowed by 20 per update. Below 70
                        // it gets a forward creep of 3 per update, so a steered ball keeps moving.
                        if (players[i].ballVelocity.Z < -3900)
                        {
                            players[i].ballVelocity.Z += 20;
                        }
                        if (players[i].ballVelocity.Z > -70)
                        {
                            players[i].ballVelocity.Z -= 3;
                        }
                    }

                    if (!playingGameOver)
                    {
                        // Game over needs every player to have no lives and a closed restart
                        // window. The playingGameOver guard keeps this from triggering twice.
                        int gameOvers = 0;
                        for (int j = 0; j < numberOfPlayers; j++)
                        {
                            if (players[j].lives == 0 && players[j].awaitingRestart && players[j].restartTimer <= TimeSpan.Zero)
                                gameOvers++;
                        }
                        if (numberOfPlayers == gameOvers)
                        {
                            BlazingBalls.soundEngine.PlayGameOver();
                            playingGameOver = true;
                            // The final sequence lasts five seconds. Zeroing every restart timer
                            // closes any window still open, which hides the continue prompts.
                            gameOverFinish = DateTime.Now + new TimeSpan(0, 0, 5);
                            for (int j = 0; j < numberOfPlayers; j++)
                            {
                                players[j].restartTimer = TimeSpan.Zero;
                            }
                        }
                    }

                    // Falling below Y -10 costs one life.
                    if (players[i].ballPosition.Y < -10 && players[i].lives > 0)
                    {
                        players[i].lives--;
                        if (!players[i].deathplayed)
                        {
                            players[i].deathplayed = true;
                            // The death sound plays once per deathplayed flag. In single player it
                            // is skipped on the last life, where the game-over sound takes over.
                            if (players[i].lives > 0 || numberOfPlayers > 1)
                                BlazingBalls.soundEngine.PlayDeath();
                        }
                        // With lives left, the player respawns on the current level at once.
                        if (players[i].lives > 0)
                        {
                            bool multiplayer = false;
                            if (numberOfPlayers > 1) multiplayer = true;
                            players[i].Reset(multiplayer, i);
                        }

                        if (players[i].lives == 0)
                        {
                            // A final score is stored only for signed-in players outside trial
                            // mode. Those with AllowTradeContent get two entries, each with its
                            // own tag, and the rest only the second. The level is recorded plus
                            // one, matching the HUD.
                            if (players[i].gamer != null && !Guide.IsTrialMode)
                                if (Gamer.SignedInGamers[players[i].controller] != null)
                                    if (Gamer.SignedInGamers[players[i].controller].Privileges.AllowTradeContent)
                                    {
                                        int tempCurrentLevel = currentLevel + 1;
                                        Highscores2.Highscore myHighscore = new Highscores2.Highscore(DateTime.Now, players[i].gamer.Gamertag, "OL", players[i].score, 0, "Level " + tempCurrentLevel);
                                        Highscores2.Storage.Instance.AddHighscore(myHighscore, false);
                                        Highscores2.Highscore myHighscore2 = new Highscores2.Highscore(DateTime.Now, players[i].gamer.Gamertag, "LO", players[i].score, 0, "Level " + tempCurrentLevel);
                                        Highscores2.Storage.Instance.AddHighscore(myHighscore2, false);
                                        Highscores2.Storage.Instance.StartSaving();
                                    }
                            if (players[i].gamer != null && !Guide.IsTrialMode)
                                if (Gamer.SignedInGamers[players[i].controller] != null)
                                    if (!Gamer.SignedInGamers[players[i].controller].Privileges.AllowTradeContent)
                                    {
                                        int tempCurrentLevel = currentLevel + 1;
                                        Highscores2.Highscore myHighscore2 = new Highscores2.Highscore(DateTime.Now, players[i].gamer.Gamertag, "LO", players[i].score, 0, "Level " + tempCurrentLevel);
                                        Highscores2.Storage.Instance.AddHighscore(myHighscore2, false);
                                        Highscores2.Storage.Instance.StartSaving();
                                    }

                            // The player is reset even with no lives left, which puts the ball
                            // back while the restart window runs.
                            bool multiplayer = false;
                            if (numberOfPlayers > 1) multiplayer = true;
                            players[i].Reset(multiplayer, i);
                        }
                    }
                    //Flush any coins a player has already hit from the map then continue to set coin collisions!
                    coinKillList.Clear();

                    foreach (Vector3 position in gameLevel.coinMap)
                    {
                        // Any coin within 20 units is collected: +300 points, a gold light and a
                        // coin sound each, with sparks if under the cap.
                        if (Vector3.Distance(position, players[i].ballPosition) < 20)
                        {
                            coinKillList.Add(position);
                            players[i].score += 300;
                            players[i].ColouredLight = Color.LightGoldenrodYellow.ToVector3();
                            if (players[i].fireworks.Count < (30 / numberOfPlayers))
                            {
                                AddFirework(new Firework(ParticleBlendMode.Additive, coinpoints, players[i].ballPosition, 0.0003f, 0.001f, 0.0001f, Color.White, 2f * players[i].ballVelocity), i);
                                AddFirework(new Firework(ParticleBlendMode.Additive, coinpoints, players[i].ballPosition, -0.0003f, 0.002f, 0.0001f, Color.White, 2f * players[i].ballVelocity), i);
                            }
                            BlazingBalls.soundEngine.PlayCoins();
                        }
                    }

                    foreach (Vector3 position in coinKillList)
                    {
                        gameLevel.coinMap.Remove(position);
                    }

                    if (oldscore != players[i].score)
                    {
                        // The pop-up starts at the score's HUD spot in viewport-local coordinates
                        // and shows the score from before this update.
                        scoreBoard = new Vector2(5 + players[i].gameViewPort.TitleSafeArea.X, 15 + players[i].gameViewPort.TitleSafeArea.Y);
                        scoreBoard -= new Vector2(players[i].gameViewPort.X, players[i].gameViewPort.Y);
                        scorePos = scoreBoard + new Vector2(players[i].gameViewPort.TitleSafeArea.Width / 2 - debugFont.MeasureString(oldscore.ToString()).X / 2, 32);
                        fallingText.Add(new FallingText(oldscore.ToString(), scorePos, i));

                        prevModScore = oldscore % 25000;
                        playerModScore = players[i].score % 25000;

                        prevbase = oldscore / 25000;
                        playerbase = players[i].score / 25000;

                        // A life is granted when the score crosses a multiple of 25,000, up to 8
                        // lives. A single jump across several multiples, such as 24,900 to 50,100,
                        // still gives just one.
                        if (playerbase > prevbase && playerModScore < prevModScore)
                        {
                            if (players[i].lives < 8)
                                players[i].lives++;
                        }

                    }
                }
            }
        }

        //Add a new firework to the list - a firework older than 4 seconds gets its slot reused, otherwise the new one is appended
        public void AddFirework(Firework newfirework, int player)
        {
            // The first spark older than four seconds has its slot reused. Setting i past the
            // count ends the search early. If none is that old, the new spark is appended. Callers
            // enforce the 30 / numberOfPlayers cap before calling.
            int removeAt = -1;
            for (int i = 0; i < players[player].fireworks.Count(); i++)
            {
                if (players[player].fireworks[i].Age.TotalSeconds > 4)
                {
                    removeAt = i;
                    i = players[player].fireworks.Count() + 1;
                }
            }
            if (removeAt == -1)
            {
                players[player].fireworks.Add(newfirework);
            }
            else
            {
                players[player].fireworks[removeAt] = newfirework;
            }
        }

        /// <summary>
        /// This is called when the level should draw itself.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            //In single player mode render the crossfading floor texture into its own render target
            if (numberOfPlayers < 2)
            {
                // Single player only: the backdrop is crossfaded into a 512 x 512 target that
                // becomes the floor texture.
                GraphicsDevice.SetRenderTarget(floorRenderTarget);
                // Draw works in stages: the single-player floor crossfade into its own target,
                // every player's 3D scene, shadows and HUD into the shared target, a ripple
                // composite onto the back buffer, then the game-over image and pause menu over it.
                GraphicsDevice.Clear(Color.Black);

                // The crossFade effect runs as the sprite shader. The sprite texture is the
                // current backdrop, and ColourMap2, FadeAmount and TintColour supply the next
                // backdrop, the blend and player one's border colour.
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, null, null, null, crossFade);
                crossFade.CurrentTechnique = crossFade.Techniques[0];
                // When the blend passes 1, both backdrop indices advance and wrap at 8, so the
                // next image becomes the current one and the blend restarts at 0.
                crossfadeAmount = crossfadeAmount + .005f;
                if (crossfadeAmount > 1.0f)
                {
                    crossfadeAmount = 0.0f;
                    currentFloorImage++;
                    nextFloorImage++;
                    if (nextFloorImage >= backdropTextures.Length)
                        nextFloorImage = 0;
                    if (currentFloorImage >= backdropTextures.Length)
                        currentFloorImage = 0;
                }
                crossFade.Parameters["ColourMap2"].SetValue(backdropTextures[nextFloorImage]);
                crossFade.Parameters["TintColour"].SetValue(players[0].border.borderColour.ToVector4());
                crossFade.Parameters["FadeAmount"].SetValue(crossfadeAmount);
                spriteBatch.Draw(backdropTextures[currentFloorImage],
                   Vector2.Zero,
                   Color.White);
                spriteBatch.End();
                // The target is unset before it is used as the floor texture.
                GraphicsDevice.SetRenderTarget(null);
                // The floor target now serves as the texture for every floor tile drawn below.
                drawFloorImage = floorRenderTarget;
                GraphicsDevice.Clear(Color.Black);
            }

            //Something I never turned off - no idea what it actually did
            GraphicsDevice.BlendState = BlendState.Opaque;

            #region Enable 3D Device States.
            // Depth testing is back on for the 3D pass.
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            #endregion

            // All viewports render into the one shared target. It is cleared once, and each player
            // then draws only inside its own viewport rectangle.
            GraphicsDevice.SetRenderTarget(blurTarget[0]);

            GraphicsDevice.Clear(Color.Transparent);

            //For each player view, draw the level (assets are instanced so not that taxing)
            for (int playerView = 0; playerView < numberOfPlayers; playerView++)
            {
                GraphicsDevice.Viewport = players[playerView].gameViewPort;
                // The 3D states come back after the previous view's sprite batches, as SaveStateMode.SaveState gave.
                GraphicsDevice.DepthStencilState = DepthStencilState.Default;
                GraphicsDevice.BlendState = BlendState.Opaque;

                // Looks ahead by a fifth of forward speed to pick the culling row. Z -1000 at
                // speed -500 gives |-1100| / 20 = row 55.
                currentRow = Math.Abs((int)(((players[playerView].world.Translation.Z - (players[playerView].ballVelocity.Z * -0.2f)) / 20)));
                currentCol = 4 - (((int)players[playerView].world.Translation.X + 50) / 20);
                basicEffect.DirectionalLight1.DiffuseColor = players[playerView].ColouredLight;

                // Floor tiles are drawn only in single player. Each floorMap row is culled by a
                // 100 x 100 box around its second matrix before all its tiles are drawn.
                if (numberOfPlayers < 2)
                {
                    for (int i = 0; i < gameLevel.floorMap.Count; i++)
                    {
                        rightBox = new BoundingBox();
                        rightBox.Min = gameLevel.floorMap[i].world[1].Translation + (Vector3.Forward * 50 + Vector3.Left * 50);
                        rightBox.Max = gameLevel.floorMap[i].world[1].Translation + (Vector3.Backward * 50 + Vector3.Down + Vector3.Right * 50);
                        ContainmentType contained = players[playerView].Camera.viewFrustum.Contains(rightBox);
                        if (contained == ContainmentType.Contains || contained == ContainmentType.Intersects)
                        {
                            for (int k = 0; k < gameLevel.floorMap[i].world.Length; k++)
                                DrawBasicEffectModel(backdropTile, gameLevel.floorMap[i].world[k], players[playerView].Camera.View, players[playerView].Camera.Projection, drawFloorImage, playerView);
                        }
                    }
                }

                // Rows from 30 behind the estimate, pulled further back by speed / 20, up to 70 /
                // numberOfPlayers ahead (35 in split screen), clamped to the map. Row 55 at speed
                // -400 covers 5 up to 125 or the map's end.
                for (int i = Math.Max(0, currentRow - 30 - ((int)players[playerView].ballVelocity.Z / -20)); i < Math.Min(currentRow + (70 / numberOfPlayers), gameLevel.levelMap.Count); i++)
                {
                    rightBox = new BoundingBox();
                    // Each row is culled by one box around its middle column.
                    rightBox.Min = gameLevel.levelMap[i].world[2].Translation + (Vector3.Forward * 10 + Vector3.Left * 10);
                    rightBox.Max = gameLevel.levelMap[i].world[2].Translation + (Vector3.Backward * 10 + Vector3.Down * 5 + Vector3.Right * 10);
                    bool view = players[playerView].Camera.viewFrustum.Intersects(rightBox);
                    if (view)
                    {
                        for (int j = 0; j < gameLevel.levelMap[i].block.Length; j++)
                        {
                            // Finish cells draw with the white DARK texture, and gap characters
                            // give -1 and draw nothing.
                            int blockID = blockMap.IndexOf(gameLevel.levelMap[i].block.Substring(j, 1));
                            if (gameLevel.levelMap[i].block.Substring(j, 1) == "F")
                            {
                                blockID = 0;
                            }
                            if (blockID > -1)
                                DrawBasicEffectModel(standardBlock, gameLevel.levelMap[i].world[j], players[playerView].Camera.View, players[playerView].Camera.Projection, blockColours[blockID], playerView);
                        }
                        // A row whose second column is 'F' also gets the end arch, untextured, at
                        // that backdrop row's tenth matrix.
                        if (gameLevel.levelMap[i].block.Substring(1, 1) == "F")
                            DrawBasicEffectModel(endArch, gameLevel.backdropMap[i].world[9], players[playerView].Camera.View, players[playerView].Camera.Projection, null, playerView);
                    }
                }

                // One rotation serves every coin. A coin is drawn only within 600 units of this
                // view's ball and only when its centre is inside the frustum.
                Matrix coinMatrix = Matrix.Identity * Matrix.CreateRotationY(coinRotation);
                foreach (Vector3 position in gameLevel.coinMap)
                {
                    if (Vector3.Distance(position, players[playerView].ballPosition) < 600)
                    {
                        ContainmentType coinVis = players[playerView].Camera.viewFrustum.Contains(position);
                        if (coinVis == ContainmentType.Contains)
                        {
                            DrawBasicEffectModel(standardCoin, coinMatrix * Matrix.CreateTranslation(position), players[playerView].Camera.View, players[playerView].Camera.Projection, blockColours[5], playerView);
                        }
                    }
                }

                if (players[playerView].lives > 0)
                {
                    if (currentLevel > -1)
                    {
                        // In single player the ball texture is index (view + level) % 5.
                        if (numberOfPlayers == 1)
                        {
                            DrawBasicEffectModel(standardSphere, players[playerView].world, players[playerView].Camera.View, players[playerView].Camera.Projection, ballTextures[(playerView + currentLevel) % 5], playerView);
                        }
                        // In split screen each view draws both live balls within 650 units. Ball
                        // one uses level % 5 and ball two (level + 1) % 5, so each ball looks the
                        // same in both views.
                        if (numberOfPlayers == 2)
                        {
                            if (players[0].lives > 0 && Vector3.Distance(players[playerView].ballPosition, players[0].ballPosition) < 650)
                            {
                                DrawBasicEffectModel(standardSphere, players[0].world, players[playerView].Camera.View, players[playerView].Camera.Projection, ballTextures[(currentLevel) % 5], playerView);
                            }
                            if (players[1].lives > 0 && Vector3.Distance(players[playerView].ballPosition, players[1].ballPosition) < 650)
                            {
                                DrawBasicEffectModel(standardSphere, players[1].world, players[playerView].Camera.View, players[playerView].Camera.Projection, ballTextures[(1 + currentLevel) % 5], playerView);
                            }
                        }
                    }

                    //Now lets have some fun with stencils and shadows...
                    GraphicsDevice.Clear(ClearOptions.Stencil, Color.Black, 0, 0);
                    // The stencil is cleared to 0 just before this, and shadows are blended
                    // non-premultiplied so each pixel is darkened once.
                    GraphicsDevice.DepthStencilState = shadowStencil;
                    GraphicsDevice.BlendState = BlendState.NonPremultiplied;

                    foreach (Vector3 position in gameLevel.coinMap)
                    {
                        if (Vector3.Distance(position, players[playerView].ballPosition) < 650)
                        {
                            DrawShadow(standardCoin, coinMatrix * Matrix.CreateTranslation(position), players[playerView].Camera.View, players[playerView].Camera.Projection, playerView);
                        }
                    }

                    if (numberOfPlayers == 1)
                    {
                        // Shadow scale grows with height: 0.6 + (Y - 10) / 50 gives 0.6 at Y 10
                        // and 1.1 at Y 35. A ball below Y -3 casts no shadow.
                        players[playerView].ballMatrix = Matrix.Identity *
                            Matrix.CreateScale(0.6f + ((players[playerView].ballPosition.Y - 10) / 50)) *
                                Matrix.CreateFromAxisAngle(Vector3.Left, players[playerView].currentMainRotation) *
                                    Matrix.CreateTranslation(players[playerView].ballPosition);
                        if (players[playerView].ballPosition.Y > -3)
                            DrawShadow(standardSphere, players[playerView].ballMatrix, players[playerView].Camera.View, players[playerView].Camera.Projection, playerView);
                    }
                    if (numberOfPlayers == 2)
                    {
                        if (players[0].lives > 0)
                        {
                            players[0].ballMatrix = Matrix.Identity *
                                Matrix.CreateScale(0.6f + ((players[0].ballPosition.Y - 10) / 50)) *
                                    Matrix.CreateFromAxisAngle(Vector3.Left, players[0].currentMainRotation) *
                                        Matrix.CreateTranslation(players[0].ballPosition);
                            if (players[0].ballPosition.Y > -3)
                                DrawShadow(standardSphere, players[0].ballMatrix, players[playerView].Camera.View, players[playerView].Camera.Projection, playerView);
                        }
                        if (players[1].lives > 0)
                        {
                            players[1].ballMatrix = Matrix.Identity *
                                Matrix.CreateScale(0.6f + ((players[1].ballPosition.Y - 10) / 50)) *
                                    Matrix.CreateFromAxisAngle(Vector3.Left, players[1].currentMainRotation) *
                                        Matrix.CreateTranslation(players[1].ballPosition);
                            if (players[1].ballPosition.Y > -3)
                                DrawShadow(standardSphere, players[1].ballMatrix, players[playerView].Camera.View, players[playerView].Camera.Projection, playerView);
                        }
                    }


                    // Restores the 3D states changed for shadows before the HUD sprites.
                    GraphicsDevice.DepthStencilState = DepthStencilState.Default;
                    GraphicsDevice.BlendState = BlendState.Opaque;
                }

                if (players[playerView].lives > 0)
                {
                    // Immediate mode draws each sprite as it is submitted, in call order.
                    spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
                    players[playerView].border.Draw(spriteBatch);
                    // The clock shows the par time left while playing. After the finish it freezes
                    // at par minus elapsed, and less than half a second, or negative, shows as
                    // zero.
                    string timeString = "00:00:00";
                    if (!players[playerView].levelCompleted)
                    {
                        remaining = gameLevel.parTime - players[playerView].levelElapsed;
                        if (remaining.TotalSeconds > 0)
                            timeString = remaining.ToString();
                    }
                    if (players[playerView].levelCompleted)
                    {
                        levelTime = players[playerView].levelElapsed;
                        timeRemaining = gameLevel.parTime - levelTime;

                        if (timeRemaining.TotalMilliseconds < 500)
                            timeRemaining = new TimeSpan();

                        timeString = timeRemaining.ToString();
                    }
                    // TimeSpan.ToString adds seven fraction digits when there are any. Taking
                    // eight characters from index 3 turns "00:01:23.4567890" into "01:23.45", and
                    // whole seconds such as "00:01:23" are kept as they are.
                    if (timeString.Length > 8)
                        timeString = timeString.Substring(3, 8);
                    if (timeString.Substring(0, 1) == ":")
                        timeString = timeString.Substring(1, timeString.Length - 1) + "0";

                    bkdrp = new Rectangle(5 + players[playerView].gameViewPort.TitleSafeArea.X, 15 + players[playerView].gameViewPort.TitleSafeArea.Y, players[playerView].gameViewPort.TitleSafeArea.Width, 68);
                    // The title-safe area is in screen coordinates, while sprites here are placed
                    // relative to the viewport. Subtracting the viewport's origin converts them: a
                    // safe area at X 704 in a viewport at X 640 gives 5 + 704 - 640 = 69.
                    bkdrp.X = bkdrp.X - players[playerView].gameViewPort.X;
                    bkdrp.Y = bkdrp.Y - players[playerView].gameViewPort.Y;
                    spriteBatch.Draw(blockColours[0], bkdrp, Color.SlateGray);

                    scoreBoard = new Vector2(5 + players[playerView].gameViewPort.TitleSafeArea.X, 15 + players[playerView].gameViewPort.TitleSafeArea.Y);
                    scoreBoard -= new Vector2(players[playerView].gameViewPort.X, players[playerView].gameViewPort.Y);
                    // Time and score are centred across the safe width by their measured text
                    // widths. The level label sits at the right, 16 pixels in from the edge.
                    timePos = scoreBoard +
                        new Vector2(players[playerView].gameViewPort.TitleSafeArea.Width / 2 - debugFont.MeasureString(timeString).X / 2, 0);
                    scorePos = scoreBoard + new Vector2(players[playerView].gameViewPort.TitleSafeArea.Width / 2 - debugFont.MeasureString(players[playerView].score.ToString()).X / 2, 32);
                    levelPos = scoreBoard + new Vector2(players[playerView].gameViewPort.TitleSafeArea.Width - (debugFont.MeasureString("Level : " + currentLevel).X + 16), 0);
                    livesPos = scoreBoard + new Vector2(10, 0);
                    livesiconsPos = scoreBoard + new Vector2(12, 35);
                    // The clock stays hidden until the countdown ends.
                    if (players[playerView].engageLevel < DateTime.Now && players[playerView].lives > 0)
                        spriteBatch.DrawString(debugFont, timeString, timePos, Color.White);

                    int levelDraw = currentLevel + 1;
                    spriteBatch.DrawString(debugFont, "Level : " + levelDraw, levelPos, Color.White);
                    spriteBatch.DrawString(debugFont, "Lives : ", livesPos, Color.White);
                    spriteBatch.DrawString(debugFont, players[playerView].score.ToString(), scorePos, Color.White);

                    // In single player the life icons follow "Lives : " on the same line; in split
                    // screen they go on a row beneath it.
                    for (int i = 0; i < players[playerView].lives; i++)
                    {
                        if (numberOfPlayers == 1)
                            spriteBatch.Draw(lifeSymbol,
                                new Vector2(5 + (i * lifeSymbol.Width) + livesPos.X + debugFont.MeasureString("Lives : ").X,
                                    livesPos.Y + 8),
                                Color.White);

                        if (numberOfPlayers == 2)
                            spriteBatch.Draw(lifeSymbol,
                                new Vector2(livesiconsPos.X + (i * lifeSymbol.Width),
                                    livesiconsPos.Y),
                                Color.White);
                    }

                    if (players[playerView].gamer != null)
                    {
                        drawColour = new Color(0.9f, 0.9f, 0.9f, 0.7f);
                        centerTag = (int)(debugFont.MeasureString(players[playerView].gamer.Gamertag).X / 2);
                        gamerPicPos = new Vector2(players[0].gameViewPort.TitleSafeArea.X + centerTag, players[0].gameViewPort.TitleSafeArea.Y + 84);
                        spriteBatch.Draw(players[playerView].gamerProfile.GamerPicture, new Vector2(gamerPicPos.X, gamerPicPos.Y), drawColour);

                        // The gamertag is centred under the picture: the picture's middle minus
                        // half the tag width.
                        gamerTagPos = new Vector2(gamerPicPos.X + (players[playerView].gamerProfile.GamerPicture.Width / 2) - centerTag, players[0].gameViewPort.TitleSafeArea.Y + 86 + players[playerView].gamerProfile.GamerPicture.Height);
                        spriteBatch.DrawString(debugFont, players[playerView].gamer.Gamertag, gamerTagPos, drawColour);
                    }

                    if (players[playerView].engageLevel > DateTime.Now && players[playerView].lives > 0)
                    {
                        // While paused, the start time is pushed later by each frame's time, so
                        // the countdown holds still.
                        if (gamePaused)
                            players[playerView].engageLevel = players[playerView].engageLevel + gameTime.ElapsedGameTime;

                        remaining = players[playerView].engageLevel - DateTime.Now;
                        number = Math.Abs(remaining.Seconds);
                        // Within each second, the image grows from near 0 to 10 times its size
                        // while its alpha falls from 255 to 0. With 2.25 s left the digit is 2,
                        // the scale is 7.5 and the alpha is 63.
                        scale = (float)(1000 - remaining.Milliseconds) / 100;
                        fade = (byte)(((float)remaining.Milliseconds / 1000) * 255);
                        screenCenter = new Vector2(players[playerView].gameViewPort.Width / 2, players[playerView].gameViewPort.Height / 2);
                        countfade = new Color(players[playerView].border.borderColour.R, players[playerView].border.borderColour.G, players[playerView].border.borderColour.B, fade);

                        //Clamp to the last countdown image
                        if (number > 3) number = 3;

                        // Drawn at the viewport's centre, rotating about the image's own centre,
                        // tinted with the player's border colour.
                        spriteBatch.Draw(countdownImages[number], screenCenter, new Rectangle(0, 0, countdownImages[number].Width, countdownImages[number].Height), countfade, 0.0f, new Vector2(countdownImages[number].Width / 2, countdownImages[number].Height / 2), scale, SpriteEffects.None, 0.0f);
                    }

                    foreach (FallingText textFall in fallingText)
                    {
                        if (textFall.player == playerView)
                            textFall.Draw(spriteBatch, debugFont);
                    }
                    spriteBatch.End();

                    // Sparks are drawn in two batches by blend mode, additive first and then
                    // alpha-blended.
                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive);
                    foreach (Firework firework in players[playerView].fireworks)
                    {
                        if (firework.blendMode == ParticleBlendMode.Additive)
                        {
                            firework.Draw(spriteBatch);
                        }
                    }
                    spriteBatch.End();

                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
                    foreach (Firework firework in players[playerView].fireworks)
                    {
                        if (firework.blendMode == ParticleBlendMode.Alpha)
                        {
                            firework.Draw(spriteBatch);
                        }
                    }
                    spriteBatch.End();
                }

                if (players[playerView].lives == 0)
                {
                    // The prompt is shown in single player, and in split screen unless every
                    // player is out with no restart window.
                    int deadPlayers = 0;
                    for (int j = 0; j < numberOfPlayers; j++)
                    {
                        if (players[j].lives == 0 && !players[j].awaitingRestart)
                            deadPlayers++;
                    }
                    if (deadPlayers < numberOfPlayers || numberOfPlayers == 1)
                    {
                        // If Update has not yet opened a restart window, Draw opens the same
                        // 10-second window.
                        if (!players[playerView].awaitingRestart)
                        {
                            players[playerView].awaitingRestart = true;
                            players[playerView].restartTimer = new TimeSpan(0, 0, 10);
                        }

                        if (players[playerView].awaitingRestart)
                        {
                            if (players[playerView].restartTimer > new TimeSpan(0, 0, 0))
                            {
                                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive);
                                // Each line is drawn twice, a black copy offset by (2, 2) and then
                                // the border-coloured text, to give a drop shadow.
                                spriteBatch.DrawString(debugFont, "Press     to continue game!",
                                    new Vector2(2, 2) +
                                    new Vector2(players[playerView].gameViewPort.Width / 2, players[playerView].gameViewPort.Height / 2)
                                    - debugFont.MeasureString("Press     to continue game!") / 2, Color.Black);
                                spriteBatch.DrawString(debugFont, "Press     to continue game!",
                                    new Vector2(players[playerView].gameViewPort.Width / 2, players[playerView].gameViewPort.Height / 2)
                                    - debugFont.MeasureString("Press     to continue game!") / 2, players[playerView].border.borderColour);

                                spriteBatch.DrawString(debugFont, players[playerView].restartTimer.Seconds.ToString(),
                                    new Vector2(2, 2) +
                                    new Vector2(players[playerView].gameViewPort.Width / 2, players[playerView].gameViewPort.Height / 2 + 45)
                                    - debugFont.MeasureString(players[playerView].restartTimer.Seconds.ToString()) / 2, Color.Black);
                                spriteBatch.DrawString(debugFont, players[playerView].restartTimer.Seconds.ToString(),
                                    new Vector2(players[playerView].gameViewPort.Width / 2, players[playerView].gameViewPort.Height / 2 + 45)
                                    - debugFont.MeasureString(players[playerView].restartTimer.Seconds.ToString()) / 2, players[playerView].border.borderColour);

                                // The spaces after "Press" leave room for the A icon, placed 74
                                // pixels into the centred string.
                                spriteBatch.Draw(buttonA, new Vector2(2, 2) +
                                    new Vector2(players[playerView].gameViewPort.Width / 2, players[playerView].gameViewPort.Height / 2)
                                    - debugFont.MeasureString("Press     to continue game!") / 2 +
                                    new Vector2(74, 0), Color.White);

                                // Only single player offers the B option, drawn 200 pixels below
                                // the A prompt.
                                if (numberOfPlayers == 1)
                                {
                                    spriteBatch.DrawString(debugFont, "Press     for menu",
                                        new Vector2(2, 202) +
                                        new Vector2(players[playerView].gameViewPort.Width / 2, players[playerView].gameViewPort.Height / 2)
                                        - debugFont.MeasureString("Press     for menu") / 2, Color.Black);
                                    spriteBatch.DrawString(debugFont, "Press     for menu",
                                        new Vector2(0, 200) +
                                        new Vector2(players[playerView].gameViewPort.Width / 2, players[playerView].gameViewPort.Height / 2)
                                        - debugFont.MeasureString("Press     for menu") / 2, players[playerView].border.borderColour);

                                    spriteBatch.Draw(buttonB, new Vector2(0, 200) +
                                        new Vector2(players[playerView].gameViewPort.Width / 2, players[playerView].gameViewPort.Height / 2)
                                        - debugFont.MeasureString("Press     for menu") / 2 +
                                        new Vector2(76, 0), Color.White);
                                }
                                spriteBatch.End();
                            }
                        }
                    }
                }
            }

            // previousFrame takes the old reference before currentFrame is pointed at the freshly
            // drawn target.
            previousFrame[0] = currentFrame[0];

            // Unsetting the target lets the shared target be read as a texture in the composite
            // below.
            GraphicsDevice.SetRenderTarget(null);
            currentFrame[0] = blurTarget[0];

            GraphicsDevice.Clear(Color.Black);

            // Each viewport's region of the shared target is copied to the same place on screen
            // through the ripple shader, using that player's ripple timer and strength.
            for (int playerView = 0; playerView < numberOfPlayers; playerView++)
            {
                blur = (Math.Abs(players[playerView].ballVelocity.Z) / 900);
                source = new Rectangle(players[playerView].gameViewPort.X, players[playerView].gameViewPort.Y, players[playerView].gameViewPort.Width, players[playerView].gameViewPort.Height);
                viewbox = new Rectangle(players[playerView].gameViewPort.X, players[playerView].gameViewPort.Y, players[playerView].gameViewPort.Width, players[playerView].gameViewPort.Height);
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, null, null, null, screenRipple);

                rippleTimer[playerView] = rippleTimer[playerView] + ((float)gameTime.ElapsedGameTime.Milliseconds / 500);

                screenRipple.Parameters["fTimer"].SetValue(rippleTimer[playerView]);
                screenRipple.Parameters["fxStrength"].SetValue(rippleAmount[playerView]);

                spriteBatch.Draw(currentFrame[0], viewbox, source,
                    Color.White, 0, Vector2.Zero, SpriteEffects.None, 0);
                spriteBatch.Draw(previousFrame[0], viewbox, source,
                    Color.White, 0, Vector2.Zero, SpriteEffects.None, 0);
                spriteBatch.End();
            }

            if (playingGameOver)
            {
                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
                Rectangle rect = new Rectangle(0, 0, gameOverTexture.Width, gameOverTexture.Height);
                Vector2 pos = new Vector2(640, 360);
                TimeSpan since = DateTime.Now - gameOverFinish;
                // The scale is the absolute number of seconds until gameOverFinish, so the image
                // shrinks from 5 to 0 over the final five seconds, around the fixed point (640,
                // 360).
                float gameOverScale = Math.Abs((float)(since.TotalSeconds));

                spriteBatch.Draw(gameOverTexture, pos, rect, Color.White, 0, new Vector2(gameOverTexture.Width / 2, gameOverTexture.Height / 2), gameOverScale, SpriteEffects.None, 0);

                spriteBatch.End();
            }

            //If we're paused for whatever reason draw the pause menu!
            if (gamePaused)
            {
                // The full viewport comes back so the menu is centred on the whole screen in split
                // screen too.
                GraphicsDevice.Viewport = viewPort;

                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
                Vector2 screenCenter = new Vector2(GraphicsDevice.PresentationParameters.BackBufferWidth / 2, GraphicsDevice.PresentationParameters.BackBufferHeight / 2);

                // The menu backing is tinted with player one's border colour.
                spriteBatch.Draw(pauseMenuTexture, screenCenter - new Vector2(pauseMenuTexture.Width / 2, pauseMenuTexture.Height / 2), players[0].border.borderColour);

                foreach(MenuTile menuItem in pauseMenu)
                {
                    Color colour = menuItem.currentColour;
                    Vector2 menuPos = menuItem.currentScreenPos;
                    // Each title is centred horizontally, and its animated Y is an offset from the
                    // screen's centre.
                    menuPos.X = screenCenter.X - (debugFont.MeasureString(menuItem.title).X / 2);
                    menuPos.Y = menuPos.Y + screenCenter.Y;
                    spriteBatch.DrawString(debugFont, menuItem.title, menuPos, colour);
                    
                    // The selected item also gets a bracket string centred around its title, in
                    // the same colour.
                    if (pauseMenu.IndexOf(menuItem) == currentMenuItem)
                    {
                        menuPos = menuItem.currentScreenPos;
                        menuPos.X = screenCenter.X - (debugFont.MeasureString(">                   <").X / 2);
                        menuPos.Y = menuPos.Y + screenCenter.Y;
                        spriteBatch.DrawString(debugFont, ">                   <", menuPos, colour);
                    }
                }

                spriteBatch.End();
            }

            base.Draw(gameTime);
        }

        /// <summary>
        /// Draws a model squashed onto the road plane by the shadow matrix. Lights and ambient are
        /// turned off and alpha is set to 0.65. These values are stored on the model's own effects
        /// and stay there until another call changes them.
        /// </summary>
        private void DrawShadow(Model BodyModel, Matrix BodyMatrix, Matrix view, Matrix proj, int playerIndex)
        {
            // The bone transforms are copied, but the world matrix used below is only BodyMatrix
            // times the shadow.
            Matrix[] boneTransforms = new Matrix[BodyModel.Bones.Count];
            BodyModel.CopyAbsoluteBoneTransformsTo(boneTransforms);

            foreach (ModelMesh mesh in BodyModel.Meshes)
            {
                foreach (BasicEffect effect in mesh.Effects)
                {
                    effect.AmbientLightColor = Vector3.Zero;
                    effect.Alpha = 0.65f;


                    effect.DirectionalLight0.Enabled = false;
                    effect.DirectionalLight1.Enabled = false;
                    effect.DirectionalLight2.Enabled = false;


                    //Flatten the model onto the road plane with the shadow matrix
                    effect.World = BodyMatrix * shadow;
                    effect.View = view;
                    effect.Projection = proj;
                }
                // Each mesh draws with the stencil and blend states Draw set before calling.
                mesh.Draw();
            }
        }

        /// <summary>
        /// Draws a model lit from a point 50 units above this view's ball. DirectionalLight0 gives
        /// a white glow and DirectionalLight1 a glow in the ball's current colour, both fading with
        /// distance and both aimed from that point toward the model. The texture is switched on
        /// only for a non-null tex, such as the end arch, which gets none.
        /// </summary>
        private void DrawBasicEffectModel(Model BodyModel, Matrix BodyMatrix, Matrix view, Matrix proj, Texture2D tex, int playerIndex)
        {
            Matrix[] boneTransforms = new Matrix[BodyModel.Bones.Count];
            BodyModel.CopyAbsoluteBoneTransformsTo(boneTransforms);

            foreach (ModelMesh mesh in BodyModel.Meshes)
            {
                foreach (BasicEffect effect in mesh.Effects)
                {
                    // With one or two players, this is the lighting branch that runs.
                    if (numberOfPlayers < 4)
                    {
                        effect.LightingEnabled = true;
                        effect.DiffuseColor = new Vector3(1, 1, 1);
                        effect.AmbientLightColor = new Vector3(0.23f, 0.23f, 0.23f);
                        // The vector runs from the light point to the model, which is the
                        // direction a DirectionalLight uses for travel.
                        Vector3 lightDirection = BodyMatrix.Translation - (players[playerIndex].ballPosition + Vector3.Up * 50);
                        float distance = lightDirection.Length();
                        float distBeyond = distance;
                        distance = distance / 120;
                        distBeyond = distBeyond / 200;
                        distance = Math.Min(1, distance);
                        distBeyond = Math.Min(1, distBeyond);
                        distBeyond = 1 - distBeyond;
                        // White light is (1 - min(1, d / 120)) / 2, and coloured light is
                        // ColouredLight × (1 - min(1, d / 200)) × 1.2. At d = 60 the white level
                        // is 0.25 and the colour factor 0.84. Beyond 120 units the white is 0, and
                        // beyond 200 the colour is 0.
                        distance = (1.0f - distance) / 2.0f;
                        lightDirection.Normalize();
                        effect.DirectionalLight0.Direction = lightDirection;
                        effect.DirectionalLight0.DiffuseColor = new Vector3(distance, distance, distance);
                        effect.DirectionalLight0.Enabled = true;

                        effect.DirectionalLight1.Direction = lightDirection;
                        effect.DirectionalLight1.DiffuseColor = players[playerIndex].ColouredLight * (distBeyond * 1.2f);
                        effect.DirectionalLight1.Enabled = true;
                    }
                    if (numberOfPlayers > 4)
                    {
                        effect.LightingEnabled = true;
                        effect.DiffuseColor = new Vector3(1, 1, 1);
                        effect.AmbientLightColor = new Vector3(0.23f, 0.23f, 0.23f);
                        effect.PreferPerPixelLighting = true;
                        Vector3 lightDirection = BodyMatrix.Translation - (players[playerIndex].ballPosition + Vector3.Up * 50);
                        float distance = (lightDirection).Length();
                        distance = 1 - Math.Min(1, (distance / (400 * 2)));
                        lightDirection.Normalize();
                        effect.DirectionalLight0.Enabled = true;
                        effect.DirectionalLight0.Direction = lightDirection;
                        effect.DirectionalLight0.DiffuseColor = new Vector3(distance, distance, distance);

                    }
                    // These settings stay on the model's effects, so the texture flag is set on
                    // every call, either way.
                    if (tex != null)
                    {
                        effect.TextureEnabled = true;
                        effect.Texture = tex;
                    }
                    if (tex == null)
                    {
                        effect.TextureEnabled = false;
                    }


                    //This draws the blockmodel using same lighting values as the texture in a pretty horrible dated way, sent these params 
                    //into the shader live!
                    effect.World = boneTransforms[mesh.ParentBone.Index] * BodyMatrix;
                    effect.View = view;
                    effect.Projection = proj;

                }
                // Each mesh is placed by its bone's absolute transform and then by BodyMatrix.
                mesh.Draw();
            }
        }
    }
}
