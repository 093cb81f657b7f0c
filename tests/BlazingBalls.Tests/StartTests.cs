/*
 * Drives a running game from the splash screen through the title video and its restart until
 * player one presses Start. Play runs the game, and Start yields conditions on its state between
 * assertions, so each assertion checks the state reached after the condition before it. Some
 * private menu fields are read and one is overwritten to shorten waits.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Xunit;
using static BlazingBalls.Tests.GameRun;

namespace BlazingBalls.Tests
{
    public class StartTests
    {
        [Fact]
        public void SplashThenMenuThenStartJoinsPlayerOne()
        {
            Play(game => Start((BlazingBalls)game));
        }

        static IEnumerable<Func<bool>> Start(BlazingBalls game)
        {
            GameMenu menu = BlazingBalls.mainMenu;
            // The splash must pass half fade while splashDone is still false.
            yield return () => Field<float>(menu, "splashFade") > 0.5f;
            Assert.False(Field<bool>(menu, "splashDone"));
            yield return () => Field<bool>(menu, "splashDone");
            // The menu waits for 'Player 1 Press START!' while no controller is found, with the
            // attract video on its screen, again 20 s after it ends.
            dynamic video = Field<object>(menu, "vidPlayer");
            Assert.Equal(MediaState.Playing, (MediaState)video.State);
            yield return () => video.State == MediaState.Stopped;
            yield return () => Field<bool>(menu, "waitingForVideoRestart");
            Assert.Equal(MediaState.Stopped, (MediaState)video.State);
            // Setting the restart time to now skips the 20 s wait before the video replays.
            SetField(menu, "restartTitleVideo", DateTime.Now);
            yield return () => video.State == MediaState.Playing;
            Assert.False(menu.controllerFound);
            // The steps of Press are forwarded, so the button press plays out inside this same
            // sequence.
            foreach (var step in Press(PlayerIndex.One, Buttons.Start)) yield return step;
            Assert.True(menu.controllerFound);
            Assert.Equal(PlayerIndex.One, menu.activePlayer);
            Assert.Equal("Controller 1", menu.player1Tag);
        }
    }
}
