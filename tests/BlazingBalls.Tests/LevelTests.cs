/*
 * Each test runs one whole game through GameRun.Play, with a script whose yielded conditions are
 * polled once per update until each holds. Between yields the scripts set controller One's buttons
 * and sticks through VirtualControllers, read and write the game's private fields through Field
 * and SetField, and assert on what they find. Because those asserts run inside the script's
 * enumeration, a failing one is caught by GameRun, which ends the run, and Play then fails the
 * test. StartLevel and Choose take a run from the splash to a chosen level. Played looks at the
 * audio engine's active cues to tell whether a sound started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Highscores2;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Xunit;
using static BlazingBalls.Tests.GameRun;

namespace BlazingBalls.Tests
{
    public class LevelTests
    {
        const PlayerIndex One = PlayerIndex.One;

        [Fact]
        public void CountdownThenThrustToTheFinishTalliesAndStartsTheNextLevel()
        {
            // The script is built only for a game that is not a CrashDebugGame; a crash screen
            // instead fails the run through GameRun's Crashed.
            Play(game => MainLine((BlazingBalls)game));
        }

        static IEnumerable<Func<bool>> MainLine(BlazingBalls game)
        {
            // Level 4 is the trial's last, so the next level is level 1 again.
            foreach (var step in StartLevel(game, 3)) yield return step;
            // Read only after StartLevel, whose last condition waits until mainGame holds a Level
            // on the chosen index, so it is not null here.
            Level level = Field<Level>(game, "mainGame");
            Player p = level.players[0];
            // Coins lie at random, some on the finish rows after the first: none here, so the
            // tally alone adds to the score.
            Data(level).coinMap.Clear();
            yield return () => p.three;
            Assert.True(Played("three"));
            Assert.False(p.controllingBall);
            // Full forward stick is held through the countdown, so the checks below show that the
            // ball is still not controlled at go and that thrust arrives on the first controlled
            // update.
            VirtualControllers.SetLeftStick(One, Vector2.UnitY);
            yield return () => p.two;
            Assert.True(Played("two"));
            yield return () => p.one;
            Assert.True(Played("one"));
            yield return () => p.go;
            Assert.True(Played("go"));
            Assert.False(p.controllingBall);
            // Each poll before control begins records the Z velocity, so z ends as the last value
            // before the first controlled update.
            float z = 0;
            yield return () =>
            {
                if (!p.controllingBall)
                    z = p.ballVelocity.Z;
                return p.controllingBall;
            };
            Assert.True(DateTime.Now - p.levelStarted >= TimeSpan.FromSeconds(4));
            // The first controlled update: drag, then 60 of thrust (and 3 more under 70).
            Assert.InRange(p.ballVelocity.Z - z * 0.992f, -63.01f, -59.99f);
            yield return () => p.levelCompleted;
            Assert.False(p.controllingBall);
            VirtualControllers.SetLeftStick(One, Vector2.Zero);
            int score = p.score;
            int halves = 0;
            for (TimeSpan left = Data(level).parTime - p.levelElapsed; left.TotalSeconds > 0.2; left -= TimeSpan.FromSeconds(0.5))
                halves++;
            yield return () => p.score > score;
            Assert.True(Played("ScoreAdd"));
            yield return () => p.tidyComplete;
            Assert.True(Played("coins"));
            Assert.Equal(score + 25 * halves, p.score);
            score = p.score;
            yield return () => Field<int>(level, "currentLevel") == 0;
            Assert.False(p.levelCompleted);
            // The next level starts with the ball back at (0, 100, 0), the score carried over, and
            // a par time of 70 s.
            Assert.Equal(new Vector3(0, 100, 0), p.ballPosition);
            Assert.Equal(score, p.score);
            Assert.Equal(TimeSpan.FromSeconds(70), Data(level).parTime);
        }

        [Fact]
        public void EachBlockKindActsOnTheBall()
        {
            Play(game => Blocks((BlazingBalls)game));
        }

        // Level 7 has every kind. Each case puts the ball on a cell, touching the block at height
        // 1.5, and checks its velocity after one update (drag 0.992, sideways speed / 1.3, then
        // 30 of steering per unit of stick); all cases share one game run.
        static IEnumerable<Func<bool>> Blocks(BlazingBalls game)
        {
            // The to values include drag: -100 × 0.992 = -99.2, and -200 with the R block's drag
            // of 0.93 gives -186. The G case's -396.8 is four times -99.2.
            var cases = new (char kind, int row, int col, float y, float stick, bool a, Vector3 from, Vector3 to, string cue)[]
            {
                ('W', 1, 1, 1.5f, 1, false, new Vector3(0, 0, -100), new Vector3(30, 0, -99.2f), null),
                ('C', 97, 1, 1.5f, 1, false, new Vector3(0, 0, -100), new Vector3(-30, 0, -99.2f), null),
                ('.', 97, 0, 1.5f, 1, false, new Vector3(0, 0, -100), new Vector3(-30, -9.72f, -99.2f), null),
                (' ', 47, 0, 1.5f, 1, false, new Vector3(0, 0, -100), new Vector3(30, -9.72f, -99.2f), null),
                ('w', 1, 2, 1.5f, 0, false, new Vector3(0, -50, -100), new Vector3(0, 32.24f, -99.2f), null),
                ('R', 90, 2, 1.5f, 0, false, new Vector3(0, 0, -200), new Vector3(0, 0, -186), null),
                ('Y', 14, 2, 1.5f, 0, false, new Vector3(0, 0, -100), new Vector3(0, 0, -99.2f), null),
                ('G', 9, 1, 1.5f, 0, false, new Vector3(0, -10, -100), new Vector3(0, 99.2f, -396.8f), "Warp_01"),
                ('B', 46, 2, 1.5f, 0, false, new Vector3(0, -50, -100), new Vector3(0, 198.4f, -99.2f), "Bounce_01"),
                ('P', 31, 0, 1.5f, 0, false, new Vector3(0, -10, -200), new Vector3(0, 74.4f, 195.4f), "Reverse"),
                ('w', 1, 2, 1.5f, 0, true, new Vector3(0, -50, -100), new Vector3(0, 198.4f, -99.2f), "Bounce_02"),
                // Resting at 6.5 is contact too: no gravity.
                ('w', 1, 2, 6.5f, 0, false, new Vector3(0, 0, -100), new Vector3(0, 0, -99.2f), null),
            };
            // Trial mode is turned off before joining, since index 6 lies past the trial's last
            // level, index 3.
            foreach (var step in StartLevel(game, 6, () => Guide.SimulateTrialMode = false)) yield return step;
            Level level = Field<Level>(game, "mainGame");
            Player p = level.players[0];
            yield return () => p.controllingBall && p.go;
            foreach (var c in cases)
            {
                VirtualControllers.SetLeftStick(One, new Vector2(c.stick, 0));
                VirtualControllers.SetButton(One, Buttons.A, c.a);
                // The inputs are waited for until GamePad reports them, so the single measured
                // update below already sees this case's stick and A button.
                yield return () => Math.Abs(GamePad.GetState(One).ThumbSticks.Left.X - c.stick) < 0.01f && GamePad.GetState(One).IsButtonDown(Buttons.A) == c.a;
                // Checking the map cell first means a changed layout fails here, not as a puzzling
                // velocity.
                Assert.Equal(c.kind, Data(level).levelMap[c.row].block[c.col]);
                // Read before the update so that the Y case can check its added 0.23.
                float ripple = Field<float[]>(level, "rippleAmount")[0];
                // Centres the ball on the cell: column 1, row 1 gives x = 20, z = -10; column 2
                // gives x = 0, and row 97 gives z = -1930.
                p.ballPosition = new Vector3(40 - 20 * c.col, c.y, 10 - 20 * c.row);
                p.ballVelocity = c.from;
                yield return Frames(1);
                Assert.True(Vector3.Distance(c.to, p.ballVelocity) < 0.01f, c.kind + " at " + c.y + ": " + p.ballVelocity);
                if (c.cue != null)
                    Assert.True(Played(c.cue), c.cue);
                if (c.kind == 'R')
                    Assert.Equal(0.93f, p.drag);
                if (c.kind == 'Y')
                    Assert.Equal(ripple + 0.23f, Field<float[]>(level, "rippleAmount")[0], 4);
            }
        }

        [Fact]
        public void CoinsScoreAndGiveLivesFallingCostsALifeBackCyclesTheCamera()
        {
            Play(game => CoinsAndLives((BlazingBalls)game));
        }

        static IEnumerable<Func<bool>> CoinsAndLives(BlazingBalls game)
        {
            foreach (var step in StartLevel(game, 0)) yield return step;
            Level level = Field<Level>(game, "mainGame");
            Player p = level.players[0];
            // Coins under the ball, with score and lives set just below the 25,000 boundaries.
            foreach (var (score, lives, newLives) in new[] { (0, 3, 3), (24900, 7, 8), (49900, 8, 8) })
            {
                p.score = score;
                p.lives = lives;
                // Each round takes whatever coin is now first, since the previous round removed
                // its own.
                Vector3 coin = Data(level).coinMap[0];
                int count = Data(level).coinMap.Count(c => c == coin);
                p.ballPosition = coin;
                p.ballVelocity = Vector3.Zero;
                yield return Frames(1);
                Assert.Equal(score + 300 * count, p.score);
                // The 24,900 case crosses 25,000 and gains a life (7 to 8); the 49,900 case
                // crosses 50,000 yet expects lives to stay at 8.
                Assert.Equal(newLives, p.lives);
                Assert.DoesNotContain(coin, Data(level).coinMap);
                Assert.True(Played("coins"));
            }
            // Three presses of Back step the view offset 1, 2, then back to 0.
            foreach (int offset in new[] { 1, 2, 0 })
            {
                foreach (var step in Press(One, Buttons.Back)) yield return step;
                Assert.Equal(offset, p.selectedViewOffset);
            }
            DropInTheGap(p);
            // The coin rounds left 8 lives, so a single fall gives 7.
            yield return () => p.lives == 7;
            Assert.True(Played("death"));
            Assert.Equal(new Vector3(0, 100, 0), p.ballPosition);
            Assert.False(p.three);
            Assert.True(p.engageLevel > DateTime.Now.AddSeconds(3));
        }

        [Fact]
        public void StartPausesTheMenuResumesOrExitsAndAPadLossPauses()
        {
            Play(game => Pause((BlazingBalls)game));
        }

        static IEnumerable<Func<bool>> Pause(BlazingBalls game)
        {
            foreach (var step in StartLevel(game, 0)) yield return step;
            Level level = Field<Level>(game, "mainGame");
            Player p = level.players[0];
            // Each of A, B and Start must resume the game from the pause menu.
            foreach (Buttons resume in new[] { Buttons.A, Buttons.B, Buttons.Start })
            {
                foreach (var step in Press(One, Buttons.Start)) yield return step;
                Assert.True(Field<bool>(level, "gamePaused"));
                Assert.True(BlazingBalls.soundEngine.muted);
                Vector3 ball = p.ballPosition;
                // Two presses down stay on item 1 and two presses up stay on item 0, so the cursor
                // stops at each end rather than wrapping.
                foreach (var (button, item) in new[] { (Buttons.DPadDown, 1), (Buttons.DPadDown, 1), (Buttons.DPadUp, 0), (Buttons.DPadUp, 0) })
                {
                    foreach (var step in Press(One, button)) yield return step;
                    Assert.Equal(item, level.currentMenuItem);
                }
                // The ball must not have moved while the game was paused.
                Assert.Equal(ball, p.ballPosition);
                foreach (var step in Press(One, resume)) yield return step;
                Assert.False(Field<bool>(level, "gamePaused"));
                Assert.False(BlazingBalls.soundEngine.muted);
            }
            // Unplugging the pad alone must pause the game; once it is plugged back in, the second
            // menu item with A leaves for the main menu and removes the level from the components.
            VirtualControllers.SetConnected(One, false);
            yield return () => Field<bool>(level, "gamePaused");
            VirtualControllers.SetConnected(One, true);
            yield return () => GamePad.GetState(One).IsConnected;
            foreach (var step in Press(One, Buttons.DPadDown)) yield return step;
            foreach (var step in Press(One, Buttons.A)) yield return step;
            Assert.False(level.Enabled);
            Assert.True(BlazingBalls.mainMenu.Enabled);
            Assert.DoesNotContain(level, game.Components);
        }

        [Fact]
        public void OutOfLivesARestartsBGivesUpAndTheScoreIsStored()
        {
            Play(game => GameOver((BlazingBalls)game));
        }

        static IEnumerable<Func<bool>> GameOver(BlazingBalls game)
        {
            // Signing in before joining makes the game's score belong to Tester, and trial mode is
            // off.
            foreach (var step in StartLevel(game, 0, () =>
            {
                Guide.SimulateTrialMode = false;
                SignedInGamer.SimulateSignIn(One, "Tester", false);
            })) yield return step;
            Level level = Field<Level>(game, "mainGame");
            Player p = level.players[0];
            // Putting the ball on a coin for one update makes the score at least 300, so it can be
            // told apart from the restart's score.
            p.ballPosition = Data(level).coinMap[0];
            p.ballVelocity = Vector3.Zero;
            yield return Frames(1);
            int score = p.score;
            Assert.True(score >= 300);
            DateTime over = DateTime.Now;
            foreach (Buttons button in new[] { Buttons.A, Buttons.B })
            {
                // The last life (set up) ends in a gap.
                p.lives = 1;
                DropInTheGap(p);
                yield return () => p.awaitingRestart;
                Assert.Equal(0, p.lives);
                Assert.InRange(p.restartTimer.TotalSeconds, 9, 10);
                Assert.False(Played("death"));
                over = DateTime.Now;
                // The button is held until the game reacts, then released. A must clear
                // awaitingRestart with 2 lives and a score of 0; B must start the game-over
                // screen.
                VirtualControllers.SetButton(One, button, true);
                yield return () => button == Buttons.A ? !p.awaitingRestart : Field<bool>(level, "playingGameOver");
                VirtualControllers.SetButton(One, button, false);
                if (button == Buttons.A)
                    Assert.Equal((2, 0), (p.lives, p.score));
            }
            Assert.True(Played("Game Over"));
            // Only the first score counts: the restart's score was 0.
            Highscore stored = Assert.Single(Storage.Instance.QueryHighscores("Tester", "LO", null, null, 10), s => s.Score > 0);
            Assert.Equal((score, "Level 1"), (stored.Score, stored.Note));
            // StartSaving writes tab-separated fields (date ticks, gamertag, gametype, score,
            // ...), so this finds the saved line.
            Assert.Contains("Tester\tLO\t" + score, File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("BLAZINGBALLS_STORAGE"), "highscores.txt")));
            yield return () => BlazingBalls.mainMenu.Enabled;
            Assert.False(level.Enabled);
            // Measured from the B press: the main menu must return 5 to 7 seconds later.
            Assert.InRange((DateTime.Now - over).TotalSeconds, 5, 7);
        }

        [Fact]
        public void TheMenuSongLoopsALevelPlaysTheSongsInTurnPauseMutes()
        {
            Play(game => Sound((BlazingBalls)game));
        }

        static IEnumerable<Func<bool>> Sound(BlazingBalls game)
        {
            SFXEngine sound = BlazingBalls.soundEngine;
            foreach (var step in ToMenu(null)) yield return step;
            // This Start press joins from the main menu; the menu song must already be set to
            // repeat.
            foreach (var step in Press(One, Buttons.Start)) yield return step;
            Song menu = Field<Song>(sound, "menuMusic");
            Assert.True(MediaPlayer.IsRepeating);
            Assert.Same(menu, MediaPlayer.Queue.ActiveSong);
            // The songs last 3 s: still playing after 4 s, it has started again.
            yield return Seconds(4);
            Assert.Equal(MediaState.Playing, MediaPlayer.State);
            Assert.Same(menu, MediaPlayer.Queue.ActiveSong);
            foreach (var step in Choose(game, 0)) yield return step;
            Song[] songs = Field<Song[]>(sound, "songLibrary");
            yield return () => MediaPlayer.State == MediaState.Playing;
            Assert.Same(songs[0], MediaPlayer.Queue.ActiveSong);
            Assert.False(MediaPlayer.IsRepeating);
            // The first Start pauses the game and mutes the sound, pausing the song; the second
            // resumes both.
            foreach (MediaState state in new[] { MediaState.Paused, MediaState.Playing })
            {
                foreach (var step in Press(One, Buttons.Start)) yield return step;
                Assert.Equal(state == MediaState.Paused, sound.muted);
                Assert.Equal(state, MediaPlayer.State);
            }
            // The next song follows once the first has ended and 10 s have passed.
            yield return () => Field<int>(sound, "currentSong") == 1;
            Assert.Same(songs[1], MediaPlayer.Queue.ActiveSong);
            Assert.Equal(MediaState.Playing, MediaPlayer.State);
        }

        [Fact]
        public void TheBorderColourEasesTowardThePresets()
        {
            Play(game => Border((BlazingBalls)game));
        }

        // From LightBlue (173, 216, 230) each draw moves a fiftieth of each gap: toward White only
        // red moves, up to 206 (a gap under 50 stays); from the 51st draw it heads for Red.
        static IEnumerable<Func<bool>> Border(BlazingBalls game)
        {
            foreach (var step in StartLevel(game, 0)) yield return step;
            ScreenBorder border = Field<Level>(game, "mainGame").players[0].border;
            Color start = border.borderColour;
            Assert.Equal((216, 230), (start.G, start.B));
            // Red may already have moved toward White by the time the level is read, so it can be
            // anywhere from 173 to 205.
            Assert.InRange(start.R, 173, 205);
            // Green stays at 216 while the colour eases toward White, so its first change marks
            // the first draw toward Red.
            yield return () => border.borderColour.G != 216;
            Assert.Equal(new Color(206, 212, 226), border.borderColour);
        }

        /// <summary>
        /// Joins with controller One (after the given setup) and starts the level of the given
        /// index: A on 1 Player, or X for the level select.
        /// </summary>
        static IEnumerable<Func<bool>> StartLevel(BlazingBalls game, int index, Action setup = null)
        {
            foreach (var step in ToMenu(null)) yield return step;
            // Runs at the main menu before the join, so sign-ins and trial changes are already in
            // place when the game starts.
            setup?.Invoke();
            foreach (var step in Press(One, Buttons.Start)) yield return step;
            foreach (var step in Choose(game, index)) yield return step;
        }

        static IEnumerable<Func<bool>> Choose(BlazingBalls game, int index)
        {
            // Index 0 is started with A on 1 Player. Any other index opens the level select with X
            // and steps right index times; for example, index 3 needs three DPadRight presses.
            if (index > 0)
            {
                foreach (var step in Press(One, Buttons.X)) yield return step;
                for (int i = 0; i < index; i++)
                    foreach (var step in Press(One, Buttons.DPadRight)) yield return step;
            }
            foreach (var step in Press(One, Buttons.A)) yield return step;
            // The pattern also rejects a null mainGame while the level is still loading.
            yield return () => Field<Level>(game, "mainGame") is Level level && Field<int>(level, "currentLevel") == index;
        }

        // Level 1 has no block in row 19, column 4; just above the fall line (-10), no coin is
        // within reach.
        static void DropInTheGap(Player p)
        {
            // By the cell formula used in Blocks, x = -40 is column 4 and z = -370 is row 19, the
            // gap named above, dropping at 100 per second.
            p.ballPosition = new Vector3(-40, -9, -370);
            p.ballVelocity = new Vector3(0, -100, 0);
        }

        static LevelData Data(Level level)
        {
            return Field<LevelData>(level, "gameLevel");
        }

        /// <summary>Whether the cue was played since the sound engine's last update.</summary>
        static bool Played(string cue)
        {
            // Reaches MonoGame's AudioEngine through the sound engine's private sfxEngine, then
            // reads its non-public ActiveCues list. A cue counts if any active cue has exactly
            // that name.
            AudioEngine engine = Field<AudioEngine>(BlazingBalls.soundEngine, "sfxEngine");
            var cues = (List<Cue>)typeof(AudioEngine).GetField("ActiveCues", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(engine);
            return cues.Exists(c => c.Name == cue);
        }
    }
}
