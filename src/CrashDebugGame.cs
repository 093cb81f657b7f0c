/*
 * A standalone Game that shows an exception's message and stack trace as white text on black, and
 * exits when controller one presses Back. It loads one font from the same content root and reads
 * no state from the main game.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;

namespace BlazingBalls
{
    public class CrashDebugGame : Game
    {
        SpriteBatch spriteBatch;
        SpriteFont font;
        readonly Exception exception;

        GraphicsDeviceManager gfx;
        public CrashDebugGame(Exception exception)
        {
            this.exception = exception;

            gfx = new GraphicsDeviceManager(this);
            gfx.PreferredBackBufferWidth = 1280;
            gfx.PreferredBackBufferHeight = 720;

            Content.RootDirectory = "Content";
        }

        protected override void LoadContent()
        {
            font = Content.Load<SpriteFont>("GameMenu\\mediumFont");
            spriteBatch = new SpriteBatch(GraphicsDevice);
        }

        protected override void Update(GameTime gameTime)
        {
            // Only controller one's Back button is polled.
            if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed)
                Exit();

            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.Black);

            spriteBatch.Begin();
            spriteBatch.DrawString(font, "**** CRASH LOG ****", new Vector2(100, 100), Color.White);
            spriteBatch.DrawString(font, "Press Back to Exit", new Vector2(100, 120), Color.White);
            // Lines start at (100, 100) and sit 20 pixels apart; the stack trace's own line breaks
            // carry it further down.
            spriteBatch.DrawString(font, string.Format("Exception: {0}", exception.Message), new Vector2(100, 140), Color.White);
            spriteBatch.DrawString(font, string.Format("Stack Trace:\n{0}", exception.StackTrace), new Vector2(100, 160), Color.White);
            spriteBatch.End();

            base.Draw(gameTime);
        }
    }
}
