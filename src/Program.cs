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
                using (CrashDebugGame crash = new CrashDebugGame(exception))
                {
                    VirtualControllers.Attach(crash);
                    crash.Run();
                }
            }
        }
    }
#endif
}
