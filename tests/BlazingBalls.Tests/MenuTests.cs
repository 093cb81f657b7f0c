/*
 * Drives the running game through its main menu with scripted controller input and checks what
 * each choice does: joining players, moving between tiles, level select, two-player split screen,
 * instructions, unlocking, high scores, storage, sign-in changes, exit and the crash screen. Each
 * test hands Play one or two scripts. Each script is an iterator that yields conditions, which the
 * run waits on between input steps, and it asserts on game state once each step is done. Most
 * scripts begin with ToMenu and share the game's static menu, profiles and sound engine, as well
 * as environment settings and Guide.SimulateTrialMode, so a test that changes a setting restores
 * it or sets it itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Highscores2;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Xunit;
using static BlazingBalls.Tests.GameRun;

namespace BlazingBalls.Tests
{
    public class MenuTests
    {
        /// <summary>
        /// Short names for the two controllers and the two d-pad directions that the scripts use
        /// most.
        /// </summary>
        const PlayerIndex One = PlayerIndex.One, Two = PlayerIndex.Two;
        const Buttons Left = Buttons.DPadLeft, Right = Buttons.DPadRight;

        /// <summary>
        /// Read each time it is used, so assertions always see whichever menu the game currently
        /// holds in BlazingBalls.mainMenu.
        /// </summary>
        static GameMenu Menu
        {
            get { return BlazingBalls.mainMenu; }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("Alice")]
        public void StartJoinsPlayerOneWithMenuMusicThenAnotherControllerJoinsPlayerTwo(string gamertag)
        {
            // A profile comes from the setting, as a player would sign one in.
            Environment.SetEnvironmentVariable("BLAZINGBALLS_PROFILES", gamertag == null ? null : "One=" + gamertag);
            // The profile setting is process-wide, so the finally block clears it even when an
            // assertion fails, and later tests start with nobody signed in.
            try
            {
                Play(game => Join(game, gamertag));
            }
            finally
            {
                Environment.SetEnvironmentVariable("BLAZINGBALLS_PROFILES", null);
            }
        }

        /// <summary>
        /// Covers both rows of data: with a null gamertag no gamer is signed in, so the menu falls
        /// back to the controller picture and a "Controller 1" tag, while with "Alice" it uses that
        /// profile's picture and gamertag.
        /// </summary>
        static IEnumerable<Func<bool>> Join(Game game, string gamertag)
        {
            foreach (var step in ToMenu(null)) yield return step;
            foreach (var step in Press(One, Buttons.Start)) yield return step;
            // Looked up after Start, so it is whatever gamer the profile setting signed in on
            // controller one, or null when none was given.
            SignedInGamer gamer = Gamer.SignedInGamers[One];
            Assert.Equal(One, Menu.activePlayer);
            Assert.Same(gamer, BlazingBalls.gamer1Profile);
            Assert.Same(gamer == null ? game.Content.Load<Texture2D>("ctrl1") : gamer.GetProfile().GamerPicture, Menu.player1Pic);
            Assert.Equal(gamertag ?? "Controller 1", Menu.player1Tag);
            // The sound engine is inactive, yet the menu song plays on repeat through MediaPlayer,
            // so menu music doesn't rely on the in-game engine.
            Assert.False(BlazingBalls.soundEngine.active);
            Assert.Same(Field<Song>(BlazingBalls.soundEngine, "menuMusic"), MediaPlayer.Queue.ActiveSong);
            Assert.True(MediaPlayer.IsRepeating);
            Assert.Equal(MediaState.Playing, MediaPlayer.State);
            // Only controller one has pressed Start, so no second player can be found yet.
            Assert.False(Menu.player2Found);

            // A Start from a different controller joins it as player two, always with the generic
            // tag and picture, since no profile is signed in on it.
            foreach (var step in Press(Two, Buttons.Start)) yield return step;
            Assert.True(Menu.player2Found);
            Assert.Equal(Two, Menu.player2);
            Assert.Equal("Controller 2", Menu.player2Tag);
            Assert.Same(game.Content.Load<Texture2D>("ctrl2"), Menu.player2Pic);
        }

        [Fact]
        public void LeftAndRightMoveThroughTilesSkippingTwoPlayerUntilASecondPlayerJoins()
        {
            Play(game => Navigate());
        }

        static IEnumerable<Func<bool>> Navigate()
        {
            foreach (var step in ToMenu(One)) yield return step;
            // Each pair is a button and the tile expected after it. Left on tile 0 and Right on
            // tile 4 stay put, so the ends clamp instead of wrapping, and Right from 0 lands on 2
            // because tile 1, two-player, is skipped while nobody else has joined. Going back from
            // 2, Left also skips 1.
            var moves = new[] { (Left, 0), (Right, 2), (Right, 3), (Right, 4), (Right, 4), (Left, 3), (Left, 2), (Left, 0) };
            foreach (var (button, item) in moves)
            {
                foreach (var step in Press(One, button)) yield return step;
                Assert.Equal(item, Menu.currentMenuItem);
            }
            // Once controller two joins, tile 1 can be reached: from 0, Right goes to 1, then 2,
            // and Left goes back to 1.
            foreach (var step in Press(Two, Buttons.Start)) yield return step;
            foreach (var (button, item) in new[] { (Right, 1), (Right, 2), (Left, 1) })
            {
                foreach (var step in Press(One, button)) yield return step;
                Assert.Equal(item, Menu.currentMenuItem);
            }
        }

        [Fact]
        public void AOnOnePlayerStartsLevelOneAfterTheTilesLeave()
        {
            Play(OnePlayer);
        }

        static IEnumerable<Func<bool>> OnePlayer(Game game)
        {
            foreach (var step in ToMenu(One)) yield return step;
            foreach (var step in Press(One, Buttons.A)) yield return step;
            // The menu raises selectionMade 700 ms after A, while the tiles leave; the game starts
            // the level after the menu's update.
            yield return () => Menu.selectionMade;
            // When selectionMade is first seen the tiles are still leaving and no Level exists
            // yet, which shows the level is only created after the menu's own update.
            Assert.True(Menu.windingDown);
            Assert.Null(Field<Level>(game, "mainGame"));
            yield return LevelStarted(game);
            Level level = Field<Level>(game, "mainGame");
            // After the level starts the menu is disabled, hidden and no longer winding down, so
            // it draws nothing over the game.
            Assert.False(Menu.Enabled || Menu.Visible || Menu.windingDown);
            // Assert.Single also checks that a one-player game holds exactly one player, and that
            // player is bound to the controller that pressed A.
            Assert.Equal(One, Assert.Single(level.players).controller);
            Assert.Equal(0, Field<int>(level, "currentLevel"));
        }

        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 19)]
        public void LevelSelectWrapsThroughTwentyLevelsAndStartsTheChosenOneUnlessTrial(bool trial, int startedLevel)
        {
            Play(game => SelectLevel(game, trial, startedLevel));
        }

        static IEnumerable<Func<bool>> SelectLevel(Game game, bool trial, int startedLevel)
        {
            // Set at the start of the script so each row decides trial mode for itself, whatever
            // an earlier test left behind.
            Guide.SimulateTrialMode = trial;
            foreach (var step in ToMenu(One)) yield return step;
            foreach (var step in Press(One, Buttons.X)) yield return step;
            Assert.True(Menu.selectingLevel);
            Assert.Equal(0, Menu.currentDisplayedLevel);
            // Levels run from 0 to 19 and wrap at both ends. From 0, Right gives 1, Left gives 0,
            // Left wraps to 19, Right wraps back to 0, and Left ends on 19.
            foreach (var (button, level) in new[] { (Right, 1), (Left, 0), (Left, 19), (Right, 0), (Left, 19) })
            {
                foreach (var step in Press(One, button)) yield return step;
                Assert.Equal(level, Menu.currentDisplayedLevel);
            }
            // B leaves level select without starting anything and brings the menu back to tile 0.
            foreach (var step in Press(One, Buttons.B)) yield return step;
            Assert.False(Menu.selectingLevel || Menu.windingDown);
            Assert.Equal(0, Menu.currentMenuItem);

            // Opening level select again starts on 19, the level left displayed before B, so A
            // picks it at once.
            foreach (var step in Press(One, Buttons.X)) yield return step;
            foreach (var step in Press(One, Buttons.A)) yield return step;
            Assert.Equal(19, Menu.selectedLevel);
            yield return LevelStarted(game);
            // A full game starts level 19. In trial mode the same choice starts level 0, the value
            // given in the trial row.
            Assert.Equal(startedLevel, Field<int>(Field<Level>(game, "mainGame"), "currentLevel"));
        }

        [Fact]
        public void AOnTwoPlayerStartsASplitScreenGame()
        {
            Play(TwoPlayer);
        }

        static IEnumerable<Func<bool>> TwoPlayer(Game game)
        {
            foreach (var step in ToMenu(One)) yield return step;
            foreach (var step in Press(Two, Buttons.Start)) yield return step;
            // With player two joined, one Right from tile 0 reaches tile 1, the two-player tile.
            foreach (var step in Press(One, Right)) yield return step;
            foreach (var step in Press(One, Buttons.A)) yield return step;
            yield return LevelStarted(game);
            Player[] players = Field<Level>(game, "mainGame").players;
            int width = game.GraphicsDevice.PresentationParameters.BackBufferWidth;
            int height = game.GraphicsDevice.PresentationParameters.BackBufferHeight;
            Assert.Equal(2, players.Length);
            Assert.Equal(One, players[0].controller);
            Assert.Equal(Two, players[1].controller);
            // The back buffer is split down the middle. For example, with a 1280 by 720 buffer
            // player one gets 0,0,640,720 and player two gets 640,0,640,720. Integer division
            // means an odd width leaves the last column uncovered.
            Assert.Equal(new Rectangle(0, 0, width / 2, height), players[0].gameViewPort.Bounds);
            Assert.Equal(new Rectangle(width / 2, 0, width / 2, height), players[1].gameViewPort.Bounds);
        }

        [Fact]
        public void AOnInstructionsPlaysTheTutorialCloseUpWithMusicLowAndBReturns()
        {
            Play(Instructions);
        }

        static IEnumerable<Func<bool>> Instructions(Game game)
        {
            // Read before the menu opens, so the check below compares against the volume the
            // engine normally uses.
            float normal = Field<float>(BlazingBalls.soundEngine, "defaultVolume");
            foreach (var step in ToMenu(One)) yield return step;
            // One Right from tile 0 lands on tile 2 because two-player is skipped, and on this
            // test's menu tile 2 is instructions.
            foreach (var step in Press(One, Right)) yield return step;
            foreach (var step in Press(One, Buttons.A)) yield return step;
            Assert.True(Field<bool>(Menu, "cameraInCloseUp"));
            Assert.Same(LoadVideo(game, "GameMenu\\BBXETut"), Field<object>(Menu, "playingVideo"));
            // The video player is read through dynamic because its type is only looked up by name,
            // in the same way as LoadVideo.
            Assert.Equal(MediaState.Playing, (MediaState)((dynamic)Field<object>(Menu, "vidPlayer")).State);
            // During the tutorial the music is a fifth of normal, for example 0.2 when normal is
            // 1.0. The check allows for float rounding to three decimal places.
            Assert.Equal(normal / 5, MediaPlayer.Volume, 3);

            foreach (var step in Press(One, Buttons.B)) yield return step;
            Assert.False(Field<bool>(Menu, "cameraInCloseUp"));
            // B goes back to the one-player video and brings the music back to full normal volume.
            Assert.Same(LoadVideo(game, "GameMenu\\BB1Player"), Field<object>(Menu, "playingVideo"));
            Assert.Equal(normal, MediaPlayer.Volume, 3);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void XOnInstructionsShowsTheControlsAndBReturns(bool videoEnded)
        {
            Play(game => Controls(videoEnded));
        }

        // videoEnded: the menu's screen has gone quiet (B from the tutorial restarts the
        // one-player video without looping, for 6 s), so the close-up may not end on its own.
        static IEnumerable<Func<bool>> Controls(bool videoEnded)
        {
            foreach (var step in ToMenu(One)) yield return step;
            foreach (var step in Press(One, Right)) yield return step;
            if (videoEnded)
            {
                foreach (var step in Press(One, Buttons.A)) yield return step;
                foreach (var step in Press(One, Buttons.B)) yield return step;
                // Waits until the one-player video that B restarted has stopped by itself, so X is
                // tested with the menu's screen quiet.
                yield return () => (MediaState)((dynamic)Field<object>(Menu, "vidPlayer")).State == MediaState.Stopped;
            }
            foreach (var step in Press(One, Buttons.X)) yield return step;
            // X on the instructions tile shows the controls in the same close-up, and B clears
            // both flags together.
            Assert.True(Field<bool>(Menu, "showingControls"));
            Assert.True(Field<bool>(Menu, "cameraInCloseUp"));
            foreach (var step in Press(One, Buttons.B)) yield return step;
            Assert.False(Field<bool>(Menu, "showingControls"));
            Assert.False(Field<bool>(Menu, "cameraInCloseUp"));
        }

        [Fact]
        public void UnlockInTrialShowsCantPurchaseBCancelsAAsksToSignIn()
        {
            Play(game => Unlock());
        }

        static IEnumerable<Func<bool>> Unlock()
        {
            foreach (var step in ToMenu(One)) yield return step;
            foreach (var step in Press(One, Right)) yield return step;
            foreach (var step in Press(One, Right)) yield return step;
            // The same flow runs twice, once closed with B and once with A. Both close the message
            // and the close-up, and the closing check after the loop shows that A brings up
            // sign-in but leaves nobody signed in.
            foreach (Buttons close in new[] { Buttons.B, Buttons.A })
            {
                foreach (var step in Press(One, Buttons.A)) yield return step;
                // The message is raised on the next draw.
                yield return () => Field<bool>(Menu, "showingCantPurchase");
                // showCantPurchase is the request set by A, while showingCantPurchase is only
                // raised when the message is drawn, so the script waits for the second flag and
                // then checks the first.
                Assert.True(Field<bool>(Menu, "showCantPurchase"));
                Assert.True(Field<bool>(Menu, "cameraInCloseUp"));
                foreach (var step in Press(One, close)) yield return step;
                // Two frames give the close time to clear both flags before they are checked.
                yield return Frames(2);
                Assert.False(Field<bool>(Menu, "showCantPurchase") || Field<bool>(Menu, "showingCantPurchase"));
                Assert.False(Field<bool>(Menu, "cameraInCloseUp"));
            }
            // Guide.ShowSignIn signs nobody in here.
            Assert.Empty(Gamer.SignedInGamers);
        }

        [Fact]
        public void ScoresListBestFirstScrollAndSwitchLocalGlobalForATradingProfile()
        {
            Play(game => HighScores());
        }

        static IEnumerable<Func<bool>> HighScores()
        {
            // Set here so the menu behaves as in a full game.
            Guide.SimulateTrialMode = false;
            foreach (var step in ToMenu(One)) yield return step;
            foreach (var step in Press(One, Right)) yield return step;
            foreach (var step in Press(One, Right)) yield return step;
            foreach (var step in Press(One, Buttons.A)) yield return step;
            Assert.True(Field<bool>(Menu, "showHighScores"));
            // The table opens empty because nothing has been stored yet in this run.
            Assert.Equal(0, Field<int>(Menu, "highScoreCount"));

            // Added as a level adds them at game over.
            int[] points = { 40, 90, 10, 70, 30, 80, 20, 60, 50 };
            foreach (int score in points)
                Storage.Instance.AddHighscore(new Highscore(DateTime.Now, "Alice", "LO", score, 0, "Level 1"), false);
            // Scored under a different filter, so the LO table leaves it out but it appears once
            // the filter becomes OL.
            Storage.Instance.AddHighscore(new Highscore(DateTime.Now, "Alice", "OL", 100, 0, "Level 1"), false);
            yield return Frames(2);
            // Nine of the ten scores match the LO filter. The assertion on the next line checks
            // they come back in order 90, 80, down to 10.
            Assert.Equal(9, Field<int>(Menu, "highScoreCount"));
            Assert.Equal(points.OrderByDescending(p => p), Field<Highscore[]>(Menu, "scores").Take(9).Select(s => s.Score));

            // Seven rows show: held down, the list scrolls until the last two rows are in view.
            VirtualControllers.SetLeftStick(One, new Vector2(0, -1));
            // With nine scores and seven rows, the list can scroll at most 9 - 7 = 2 places. The
            // extra five frames show it stops there and its scroll direction settles to zero while
            // the stick is still held.
            yield return () => Field<int>(Menu, "highScorePosition") == 2;
            yield return Frames(5);
            Assert.Equal(2, Field<int>(Menu, "highScorePosition"));
            Assert.Equal(0, Field<int>(Menu, "scoreScrollDirection"));
            VirtualControllers.SetLeftStick(One, Vector2.Zero);

            // Each triple is who signs in, whether they trade, and the filter after X. With nobody
            // signed in, or with Bob who doesn't trade, X leaves LO. With Alice trading, X
            // switches to OL.
            foreach (var (gamertag, trade, filter) in new[] { ((string)null, false, "LO"), ("Bob", false, "LO"), ("Alice", true, "OL") })
            {
                if (gamertag != null)
                    SignedInGamer.SimulateSignIn(One, gamertag, trade);
                foreach (var step in Press(One, Buttons.X)) yield return step;
                Assert.Equal(filter, Field<string>(Menu, "highScoreQueryFilter"));
            }
            // Under OL only the single score of 100 matches.
            Assert.Equal(1, Field<int>(Menu, "highScoreCount"));
            // X toggles the filter back to LO for the same trading profile.
            foreach (var step in Press(One, Buttons.X)) yield return step;
            Assert.Equal("LO", Field<string>(Menu, "highScoreQueryFilter"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StorageLoadsWhenAControllerJoinsAndYRetriesARefusedOne(bool refused)
        {
            Play(game => LoadStorage(refused));
        }

        static IEnumerable<Func<bool>> LoadStorage(bool refused)
        {
            Guide.SimulateTrialMode = false;
            // The run's storage folder comes from this setting. The saved table is written into it
            // before the menu loads, as one tab-separated line: ticks, gamertag, filter, score, a
            // zero and the level name.
            string folder = Environment.GetEnvironmentVariable("BLAZINGBALLS_STORAGE");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "highscores.txt"), DateTime.Now.Ticks + "\tAlice\tLO\t500\t0\tLevel 3\n");
            if (refused)
                Environment.SetEnvironmentVariable("BLAZINGBALLS_STORAGE", "/proc/BlazingBalls");
            foreach (var step in ToMenu(null)) yield return step;
            // Nothing is loaded before a controller joins, even though the file already exists.
            Assert.Empty(Stored());
            foreach (var step in Press(One, Buttons.Start)) yield return step;
            Assert.Equal(refused, BlazingBalls.userDeclinedStorage);
            if (refused)
            {
                Assert.Empty(Stored());
                // The setting is restored before Y, so the retry can reach the folder and clears
                // both the declined and retry flags.
                Environment.SetEnvironmentVariable("BLAZINGBALLS_STORAGE", folder);
                foreach (var step in Press(One, Buttons.Y)) yield return step;
                Assert.False(BlazingBalls.userDeclinedStorage || BlazingBalls.retryStorage);
            }
            Assert.Equal(500, Assert.Single(Stored()).Score);
        }

        static Highscore[] Stored()
        {
            // Null filters and a limit of 100 return every stored score, so the single expected
            // line is the only one there.
            return Storage.Instance.QueryHighscores(null, null, null, null, 100);
        }

        [Fact]
        public void SigningInUpdatesPlayerOneAndSigningOutStopsTheirGame()
        {
            Play(SignInAndOut);
        }

        static IEnumerable<Func<bool>> SignInAndOut(Game game)
        {
            foreach (var step in ToMenu(One)) yield return step;
            // Signing in while on the menu updates player one's profile, picture and tag straight
            // away, with no button press.
            SignedInGamer.SimulateSignIn(One, "Alice", false);
            SignedInGamer alice = Gamer.SignedInGamers[One];
            Assert.Same(alice, BlazingBalls.gamer1Profile);
            Assert.Same(alice.GetProfile().GamerPicture, Menu.player1Pic);
            Assert.Equal("Alice", Menu.player1Tag);

            foreach (var step in Press(One, Buttons.A)) yield return step;
            yield return LevelStarted(game);
            Level level = Field<Level>(game, "mainGame");
            Assert.Same(alice, level.players[0].gamer);
            // Signing out the gamer who owns the running game ends it. The level is disabled,
            // hidden and removed from the game's components, and the menu comes back with no
            // controller found, so Start is needed again.
            SignedInGamer.SimulateSignOut(One);
            yield return () => Menu.Enabled && Menu.Visible;
            Assert.False(level.Enabled || level.Visible);
            Assert.DoesNotContain(level, game.Components);
            Assert.False(Menu.controllerFound);
        }

        [Fact]
        public void SignInAndOutOnPlayerOneLeaveAnUnjoinedPlayerTwoAlone()
        {
            Play(game => SignInAndOutOnMenu());
        }

        // player2 is PlayerIndex.One (its default) while no second player has joined.
        static IEnumerable<Func<bool>> SignInAndOutOnMenu()
        {
            foreach (var step in ToMenu(One)) yield return step;
            SignedInGamer.SimulateSignIn(One, "Alice", false);
            Assert.Null(BlazingBalls.gamer2Profile);
            // After sign-out, player one's tag goes back to the controller name. player2Found
            // stays false, so Right from tile 0 still skips to tile 2.
            SignedInGamer.SimulateSignOut(One);
            Assert.Equal("Controller 1", Menu.player1Tag);
            Assert.False(Menu.player2Found);
            foreach (var step in Press(One, Right)) yield return step;
            Assert.Equal(2, Menu.currentMenuItem);
        }

        [Fact]
        public void AOnExitClosesTheGame()
        {
            // The script never ends: only the game's own exit ends the run (the time limit fails it).
            Play(game => ExitGame());
            // Checked after Play returns, which only happens once the game has exited. Mode 4 is
            // the exit tile reached by the three Rights.
            Assert.Equal(4, BlazingBalls.mainMenu.selectedMode);
        }

        static IEnumerable<Func<bool>> ExitGame()
        {
            foreach (var step in ToMenu(One)) yield return step;
            // From tile 0 the three Rights go to 2, 3 and 4, because tile 1 is skipped.
            foreach (var step in Press(One, Right)) yield return step;
            foreach (var step in Press(One, Right)) yield return step;
            foreach (var step in Press(One, Right)) yield return step;
            Assert.Equal(4, Menu.currentMenuItem);
            foreach (var step in Press(One, Buttons.A)) yield return step;
            // Never true, so the script stays here until the game closes itself.
            yield return () => false;
        }

        [Fact]
        public void AnExceptionShowsTheCrashScreenAndBackClosesIt()
        {
            Exception error = new InvalidOperationException("Test crash");
            // The second script receives the game that takes over after the first one throws, and
            // the test checks it is the crash screen holding the same exception.
            Play(game => Crash(game, error), crash => CloseCrash(crash, error));
        }

        static IEnumerable<Func<bool>> Crash(Game game, Exception error)
        {
            // The probe throws from Update on the next frame the game runs.
            game.Components.Add(new Probe(game, error));
            yield return () => false;
        }

        static IEnumerable<Func<bool>> CloseCrash(Game crash, Exception error)
        {
            Assert.IsType<CrashDebugGame>(crash);
            Assert.Same(error, Field<Exception>(crash, "exception"));
            // The probe draws after the crash screen has drawn the message and stack trace.
            Probe probe = new Probe(crash, null);
            crash.Components.Add(probe);
            // More than two counted draws means the crash screen has had time to draw its message
            // and stack trace before Back is held.
            yield return () => probe.draws > 2;
            VirtualControllers.SetButton(One, Buttons.Back, true);
            // The run only ends once Back closes the crash screen.
            yield return () => false;
        }

        /// <summary>Throws the given exception in Update, when one is given, and counts draws.</summary>
        class Probe : DrawableGameComponent
        {
            /// <summary>
            /// When this is null the probe only counts draws. When it is set, every Update throws
            /// it.
            /// </summary>
            readonly Exception error;
            public int draws;

            public Probe(Game game, Exception error) : base(game)
            {
                this.error = error;
            }

            public override void Update(GameTime gameTime)
            {
                if (error != null)
                    throw error;
            }

            public override void Draw(GameTime gameTime)
            {
                draws++;
            }
        }

        /// <summary>Shows the menu and presses Start on the given controller.</summary>
        /// <summary>Holds once the game runs a Level that has set up its level.</summary>
        static Func<bool> LevelStarted(Game game)
        {
            // currentLevel is read only after mainGame is known to be non-null. A value of zero or
            // more is taken to mean the level has been set up, since both level-start checks wait
            // on it.
            return () => Field<Level>(game, "mainGame") != null && Field<int>(Field<Level>(game, "mainGame"), "currentLevel") >= 0;
        }

        static object LoadVideo(Game game, string name)
        {
            // The video type is found by name in the game's own assembly, so this file needs no
            // compile-time reference to it.
            Type video = typeof(BlazingBalls).Assembly.GetType("Microsoft.Xna.Framework.Media.Video");
            // Builds ContentManager.Load for that type and calls it on the game's content manager,
            // returning the object the menu is compared against with Assert.Same.
            return typeof(ContentManager).GetMethod("Load").MakeGenericMethod(video).Invoke(game.Content, new object[] { name });
        }
    }
}
