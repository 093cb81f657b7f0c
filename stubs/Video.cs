// Stand-in for XNA's Video and VideoPlayer (MonoGame's own throw on DesktopGL), under the
// same full names so the game's types win over MonoGame's. A video here is only a
// duration: the player runs for that long and shows a black frame. Its XNB holds one
// Int32, the duration in milliseconds, read by VideoPlaceholderReader.
using System;
using System.Diagnostics;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

namespace Microsoft.Xna.Framework.Media
{
    public sealed class Video
    {
        internal Video(GraphicsDevice device, TimeSpan duration)
        {
            GraphicsDevice = device;
            Duration = duration;
        }

        internal GraphicsDevice GraphicsDevice { get; private set; }
        public TimeSpan Duration { get; private set; }
    }

    public sealed class VideoPlayer
    {
        static Texture2D frame;
        readonly Stopwatch clock = new Stopwatch();
        Video video;

        public bool IsLooped { get; set; }
        public float Volume { get; set; } = 1f;

        public MediaState State
        {
            get
            {
                return clock.IsRunning && (IsLooped || clock.Elapsed < video.Duration) ? MediaState.Playing : MediaState.Stopped;
            }
        }

        public void Play(Video video)
        {
            this.video = video;
            clock.Restart();
        }

        public void Stop()
        {
            clock.Reset();
        }

        public Texture2D GetTexture()
        {
            if (frame == null || frame.GraphicsDevice != video.GraphicsDevice)
            {
                frame = new Texture2D(video.GraphicsDevice, 320, 180);
                Color[] black = new Color[320 * 180];
                Array.Fill(black, Color.Black);
                frame.SetData(black);
            }
            return frame;
        }
    }
}

namespace Microsoft.Xna.Framework.Content
{
    public class VideoPlaceholderReader : ContentTypeReader<Video>
    {
        protected override Video Read(ContentReader input, Video existingInstance)
        {
            IGraphicsDeviceService service = (IGraphicsDeviceService)input.ContentManager.ServiceProvider.GetService(typeof(IGraphicsDeviceService));
            return new Video(service.GraphicsDevice, TimeSpan.FromMilliseconds(input.ReadInt32()));
        }
    }
}
