namespace BlazingBalls
{
#if WINDOWS || XBOX
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                using (BlazingBalls game = new BlazingBalls())
                {
                    VirtualControllers.Attach(game);
                    game.Run();
                }
            }
            catch (System.Exception exception)
            {
                DropDisposedContexts();
                using (CrashDebugGame crash = new CrashDebugGame(exception))
                {
                    VirtualControllers.Attach(crash);
                    crash.Run();
                }
            }
            finally
            {
                DropDisposedContexts();
            }
        }

        /// <summary>
        /// MonoGame DesktopGL deletes a disposed game's GL contexts in the next game's run loop,
        /// after SDL has been shut down and started again, which crashes the next game. Dropping
        /// them while SDL is down lets the crash screen (and any later game) run.
        /// </summary>
        static void DropDisposedContexts()
        {
            typeof(Microsoft.Xna.Framework.Graphics.GraphicsDevice).GetMethod("DisposeContexts",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
        }
    }
#endif
}
