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
            using (BlazingBalls game = new BlazingBalls())
            {
                game.Run();
            }
        }
    }
#endif
}
