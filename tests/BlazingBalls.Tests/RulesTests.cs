/*
 * Checks game rules by building the game's objects directly instead of running the game: level
 * loading, player resets, camera and menu easing, falling score text, and firework lifetime,
 * motion and slot reuse. Private state is read by name through GameRun's Field helper or found
 * with reflection. Level, GameMenu and ScreenBorder instances come from GetUninitializedObject, so
 * their constructors never run and only the fields the test assigns are set. Each test creates its
 * own objects and shares no state with the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;
using static BlazingBalls.Tests.GameRun;

namespace BlazingBalls.Tests
{
    public class RulesTests
    {
        // Index k loads file k + 1 (99 loads 99) with its par time. The finish screen stands on
        // the last row starting with F, a floor row covers three track rows, cells are 20 apart
        // with column 2 at x = 0, and a coin per 14 rows lies on a block before the finish (none
        // for 99).
        [Theory]
        [InlineData(0, 1, 70)]
        [InlineData(1, 2, 62)]
        [InlineData(6, 7, 20)]
        [InlineData(19, 20, 85)]
        [InlineData(99, 99, 45)]
        public void SetLevelLoadsTheFileAndBuildsTheTrack(int index, int file, int parSeconds)
        {
            // The expected rows are read from the LevelData folder beside the test assembly, so
            // the level files must be copied into the output.
            string[] rows = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "LevelData", "BBXELevel" + file + ".TXT"));
            int finish = Array.FindLastIndex(rows, row => row.StartsWith("F"));
            LevelData data = new LevelData();
            data.SetLevel(index);
            // LevelData keeps one entry per file line, in file order, with the raw line text in
            // block.
            Assert.Equal(rows, data.levelMap.Select(row => row.block));
            Assert.Equal(TimeSpan.FromSeconds(parSeconds), data.parTime);
            // For example, if the finish row is 120, the screen stands at z = -2400.
            Assert.Equal(new Vector3(0, -10, -20 * finish), data.vidScreenWorld.Translation);
            // This is integer division, so 100 rows give 33 floor pieces.
            Assert.Equal(rows.Length / 3, data.floorMap.Count);
            // x = (2 - column) * 20, so column 0 of row 1 sits at x = 40 and z = -20.
            Assert.Equal(new Vector3(40, -5, -20), data.levelMap[1].world[0].Translation);
            Assert.Equal(index == 99 ? 0 : rows.Length / 14, data.coinMap.Count);
            foreach (Vector3 coin in data.coinMap)
            {
                // This inverts z = -20 * row, so a coin at z = -340 lies on row 17.
                int row = (int)Math.Round(-coin.Z / 20);
                Assert.InRange(row, 0, finish - 1);
                // The column is recovered the same way: x = 20 is column 1 and x = -20 is column
                // 3. That cell must hold neither a space nor a dot.
                Assert.DoesNotContain(rows[row][2 - (int)Math.Round(coin.X / 20)], " .");
                Assert.Equal(15, coin.Y);
            }
        }

        // Split screen starts player one 20 to the left and player two 20 to the right.
        [Theory]
        [InlineData(false, 0, 0)]
        [InlineData(true, 0, -20)]
        [InlineData(true, 1, 20)]
        public void ResetAndStartLevelPutTheBallOnTheStart(bool twoPlayer, int number, float x)
        {
            Player p = new Player();
            p.Reset(twoPlayer, number);
            Assert.Equal(new Vector3(x, 100, 0), p.ballPosition);
            // The ball is zeroed first, so StartLevel must place it itself rather than relying on
            // Reset.
            p.ballPosition = Vector3.Zero;
            p.StartLevel(twoPlayer, number);
            Assert.Equal(new Vector3(x, 100, 0), p.ballPosition);
        }

        [Fact]
        public void ResetKeepsTheLevelsProgressAndStartLevelClearsIt()
        {
            Player p = new Player();
            p.Initialize();
            DateTime started = DateTime.Now.AddMinutes(-1);
            p.levelStarted = started;
            p.score = 500;
            p.lives = 2;
            // Each flag is set to the opposite of what a reset leaves, so every assertion below
            // can fail.
            p.levelCompleted = p.tidyComplete = p.three = p.go = p.deathplayed = true;
            p.controllingBall = false;
            p.levelElapsed = TimeSpan.FromSeconds(5);
            p.drag = 0.93f;
            p.Reset(false, 0);
            // Reset leaves score, lives, completion flags and timing untouched.
            Assert.Equal((500, 2, true, true, TimeSpan.FromSeconds(5), started), (p.score, p.lives, p.levelCompleted, p.tidyComplete, p.levelElapsed, p.levelStarted));
            // The countdown flags are cleared, control is restored, drag returns to 0.995 and
            // velocity to Vector3.Forward.
            Assert.Equal((false, false, false, true, 0.995f, Vector3.Forward), (p.three, p.go, p.deathplayed, p.controllingBall, p.drag, p.ballVelocity));
            // Engage is about four seconds ahead; the 0.1 s slack covers the time the test takes
            // to run.
            Assert.InRange((p.engageLevel - DateTime.Now).TotalSeconds, 3.9, 4);
            p.StartLevel(false, 0);
            // StartLevel also clears completion, elapsed time and levelFinished, but keeps score
            // and lives.
            Assert.Equal((500, 2, false, false, TimeSpan.Zero, new DateTime()), (p.score, p.lives, p.levelCompleted, p.tidyComplete, p.levelElapsed, p.levelFinished));
            Assert.InRange((DateTime.Now - p.levelStarted).TotalSeconds, 0, 1);
        }

        [Fact]
        public void PlayerCamMovesOneBlendthOfTheWay()
        {
            PlayerCam cam = new PlayerCam(1, Vector3.Zero, Vector3.Forward);
            // The gap from (10, -20, 40) to (50, 20, 0) is (40, 40, -40). A quarter of it is (10,
            // 10, -10), giving (20, -10, 30).
            Assert.Equal(new Vector3(20, -10, 30), cam.InterpolatePosition(new Vector3(10, -20, 40), new Vector3(50, 20, 0), 4));
        }

        [Theory]
        [InlineData(5, 10)]
        [InlineData(200, 150)]
        [InlineData(60, 60)]
        public void PlayerCamHeightStaysFrom10To150(float height, float expected)
        {
            PlayerCam cam = new PlayerCam(1, Vector3.Zero, Vector3.Forward);
            cam.Height = height;
            // Update clamps the height: 5 rises to 10, 200 drops to 150, and 60 stays.
            cam.Update(Vector3.Zero, 12, false, 150);
            Assert.Equal(expected, cam.Height);
        }

        // A twentieth of the way; a colour gap under 20 still moves by one.
        [Fact]
        public void MenuTileEasesATwentiethOfTheWay()
        {
            // The tile starts at (20, 40) in grey 100. The screen gap (200, -100) moves by (10,
            // -5). The colour gaps 100, 19 and -100 move by 5, 1 and -5.
            MenuTile tile = new MenuTile(Vector2.Zero, new Vector2(20, 40), Vector2.Zero, Vector2.Zero, "", "", Color.White, new Color(100, 100, 100), "", "", "", "");
            tile.targetScreenPos = new Vector2(220, -60);
            tile.targetColour = new Color(200, 119, 0);
            tile.Update();
            Assert.Equal(new Vector2(30, 35), tile.currentScreenPos);
            Assert.Equal(new Color(105, 101, 95), tile.currentColour);
        }

        // A fiftieth of each gap, rounded toward zero: 82 gives 1, -216 gives -4, 49 gives 0.
        [Theory]
        [InlineData(typeof(GameMenu))]
        [InlineData(typeof(ScreenBorder))]
        public void BorderColoursMoveAFiftiethOfEachGap(Type type)
        {
            MethodInfo interpolate = type.GetMethod("InterpolateColour", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // The instance is uninitialized, so InterpolateColour must not need constructor state.
            // Per channel: R 82/50 = 1 gives 174, G -216/50 = -4 gives 212, B 49/50 = 0 gives 0, A
            // 50/50 = 1 gives 206.
            object colour = interpolate.Invoke(RuntimeHelpers.GetUninitializedObject(type), new object[] { new Color(173, 216, 0, 205), new Color(255, 0, 49, 255) });
            Assert.Equal(new Color(174, 212, 0, 206), colour);
        }

        [Fact]
        public void FallingTextFallsFasterAndFades()
        {
            FallingText text = new FallingText("300", new Vector2(10, 20), 0);
            for (int i = 0; i < 100; i++)
                text.Update();
            // 0.063 more speed each update: 0.063 * (1 + 2 + ... + 100) down; 2% fainter each.
            Assert.Equal(20 + 0.063 * 5050, Field<Vector2>(text, "screenPosition").Y, 1);
            // The colour starts at 0.95 and ends near 0.126.
            Assert.Equal(0.95 * Math.Pow(0.98, 100), text.currentColour, 3);
        }

        [Theory]
        [InlineData(1, false, true)]
        [InlineData(3, false, false)]
        [InlineData(6, true, false)]
        public void AFireworkIsDrawnForTwoSecondsAndDiesAfterFive(double age, bool killed, bool drawn)
        {
            Firework firework = new Firework(ParticleBlendMode.Additive, null, Vector3.Zero, 0.01f, 0.002f, 0.001f, Color.White, Vector3.Zero);
            // Age comes only from the back-dated Born time, so ages of 1, 3 and 6 seconds fall in
            // the drawn, hidden and killed windows.
            firework.Born = DateTime.Now.AddSeconds(-age);
            firework.Update(new GameTime(), new Viewport(0, 0, 100, 100), Matrix.Identity, Matrix.Identity, 0);
            Assert.Equal(killed, firework.killMe);
            // With no sprite batch, only a firework that draws fails.
            Assert.Equal(drawn, Record.Exception(() => firework.Draw(null)) is NullReferenceException);
        }

        // Half a second in, a firework has gone half its motion; a 60th of a second adds a 60th
        // of 9.8 to its upward motion and a 60th of a second's fade: 2 halves an alpha one.
        [Fact]
        public void AFireworkMovesWithItsAgeUnderGravityAndFades()
        {
            Firework firework = new Firework(ParticleBlendMode.Alpha, null, Vector3.Zero, 0, 0, 0.12f, Color.White, new Vector3(0, 0, -10));
            firework.Born = DateTime.Now.AddSeconds(-0.5);
            // One update covers 1/60 s of elapsed game time.
            firework.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0)), new Viewport(0, 0, 100, 100), Matrix.Identity, Matrix.Identity, 0);
            Assert.Equal(9.8f / 60, firework.Motion.Y, 3);
            // Half of -10 is -5; the range allows for the moment that passes before the update
            // runs.
            Assert.InRange(firework.WorldPosition.Z, -5.5f, -4.9f);
            // Alpha drops from 255 to about 127.
            Assert.InRange(firework.currentColour.A, 126, 128);
        }

        [Fact]
        public void AddFireworkReusesTheFirstSlotOlderThanFourSeconds()
        {
            // Only players is set; index 0 in AddFirework picks that player's list.
            Level level = (Level)RuntimeHelpers.GetUninitializedObject(typeof(Level));
            Player p = new Player { fireworks = new List<Firework>() };
            level.players = new[] { p };
            Firework four = Spark(4), older = Spark(4.5), added = Spark(0), more = Spark(0);
            p.fireworks.AddRange(new[] { four, older, Spark(6) });
            // A spark aged exactly 4 s is not older than four seconds, so the first slot that
            // qualifies is index 1 (aged 4.5 s), not index 2 (aged 6 s).
            level.AddFirework(added, 0);
            Assert.Same(added, p.fireworks[1]);
            // With the 6 s spark removed, no slot is older than four seconds, so the next firework
            // is appended.
            p.fireworks.RemoveAt(2);
            level.AddFirework(more, 0);
            Assert.Equal(new[] { four, added, more }, p.fireworks);
        }

        static Firework Spark(double age)
        {
            return new Firework(ParticleBlendMode.Additive, null, Vector3.Zero, 0, 0, 0, Color.White, Vector3.Zero) { Age = TimeSpan.FromSeconds(age) };
        }
    }
}
