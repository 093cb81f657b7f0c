using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlazingBalls.Tests
{
    /// <summary>
    /// Starts the game as Program.Main starts it and steps a script through it, one step each
    /// update: the script yields conditions, and each is polled until it holds. A failure, a
    /// crash screen the script did not ask for, or the time limit ends the run.
    /// </summary>
    public class GameRun : GameComponent
    {
        readonly IEnumerator<Func<bool>> steps;
        readonly DateTime deadline;
        Func<bool> waiting;
        static Exception failure;

        GameRun(Game game, IEnumerable<Func<bool>> script, int seconds) : base(game)
        {
            steps = script.GetEnumerator();
            deadline = DateTime.Now.AddSeconds(seconds);
        }

        public static void Play(Func<Game, IEnumerable<Func<bool>>> script, Func<Game, IEnumerable<Func<bool>>> crashScript = null, int seconds = 90)
        {
            failure = null;
            // Each run starts in trial mode, with nobody signed in and an empty storage folder.
            Guide.SimulateTrialMode = true;
            BlazingBalls.gamer1Profile = null;
            BlazingBalls.gamer2Profile = null;
            BlazingBalls.userDeclinedStorage = false;
            BlazingBalls.retryStorage = false;
            string storage = Path.Combine(Path.GetTempPath(), "BlazingBalls.Tests", Guid.NewGuid().ToString());
            Environment.SetEnvironmentVariable("BLAZINGBALLS_STORAGE", storage);
            // A game's disposal stops MonoGame's song streamer for good (songs never end after
            // that), and a process normally runs one game: each run gets a new streamer.
            typeof(Game).Assembly.GetType("Microsoft.Xna.Framework.Audio.OggStreamer")
                .GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Action<Game> hook = game => game.Components.Add(new GameRun(game,
                game is CrashDebugGame ? (crashScript ?? Crashed)(game) : script(game), seconds));
            VirtualControllers.Attached += hook;
            try
            {
                typeof(BlazingBalls).Assembly.GetType("BlazingBalls.Program")
                    .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                VirtualControllers.Attached -= hook;
            }
            if (failure != null)
                throw new Xunit.Sdk.XunitException(failure.ToString());
        }

        public override void Update(GameTime gameTime)
        {
            try
            {
                if (DateTime.Now > deadline)
                    throw new TimeoutException("The script did not finish in time.");
                while (waiting == null || waiting())
                {
                    if (!steps.MoveNext())
                    {
                        Game.Exit();
                        return;
                    }
                    waiting = steps.Current;
                }
            }
            catch (Exception e)
            {
                failure = failure ?? e;
                Game.Exit();
            }
        }

        static IEnumerable<Func<bool>> Crashed(Game crash)
        {
            throw new Exception("The game crashed: " + Field<Exception>(crash, "exception"));
        }

        /// <summary>A condition that holds after the given number of updates.</summary>
        public static Func<bool> Frames(int count)
        {
            return () => count-- <= 0;
        }

        /// <summary>A condition that holds once the given time has passed.</summary>
        public static Func<bool> Seconds(double seconds)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            return () => DateTime.Now >= until;
        }

        /// <summary>
        /// Presses and releases a button, waiting each time until the game reads the change, then
        /// lets the game finish one more update. (Several updates can pass between two reads of
        /// the controllers, so a fixed count of updates may miss a press.)
        /// </summary>
        public static IEnumerable<Func<bool>> Press(PlayerIndex index, Buttons button)
        {
            VirtualControllers.SetButton(index, button, true);
            yield return () => GamePad.GetState(index).IsButtonDown(button);
            VirtualControllers.SetButton(index, button, false);
            yield return () => GamePad.GetState(index).IsButtonUp(button);
            yield return Frames(1);
        }

        /// <summary>
        /// Cuts the splash's five-second hold short, waits for the menu and, when a controller
        /// is given, presses Start on it.
        /// </summary>
        public static IEnumerable<Func<bool>> ToMenu(PlayerIndex? join)
        {
            GameMenu menu = BlazingBalls.mainMenu;
            yield return () => Field<float>(menu, "splashFadeDelta") == 0;
            SetField(menu, "finishSplash", DateTime.Now);
            yield return () => Field<bool>(menu, "splashDone");
            yield return Frames(2);
            if (join != null)
                foreach (var step in Press(join.Value, Buttons.Start)) yield return step;
        }

        /// <summary>Reads a private field of one of the game's objects.</summary>
        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>Sets a private field of one of the game's objects.</summary>
        public static void SetField(object owner, string name, object value)
        {
            owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(owner, value);
        }
    }
}
