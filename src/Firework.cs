/*
 * A single firework spark that flies out from a fixed world origin under gravity, is projected
 * into screen space on each Update and is drawn as a rotated, scaled sprite. Update must run
 * before Draw, because it sets ScreenPosition, the colour and the age that Draw checks. Age comes
 * from the wall clock, counted from construction, not from game time. After five seconds killMe is
 * raised so the owner can discard the spark, although Draw already stops showing it at two
 * seconds.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BlazingBalls
{
    public class Firework
    {

        //Properties
        public ParticleBlendMode blendMode;
        public Texture2D Sprite;
        public Vector3 Origin;
        public Vector3 WorldPosition;
        public Vector2 ScreenPosition;
        public float RotationRate;
        public float Rotation;
        public float ZoomRate;
        public float Zoom;
        public float FadeRate;
        public float Fade;
        public Color Colour;
        public Color currentColour;
        public bool killMe;
        public Vector3 CurrentColour;
        public DateTime Born;
        public TimeSpan Age;
        public Vector3 Motion;


        public Firework(ParticleBlendMode blend, Texture2D sprite, Vector3 position, float rotation, float zoom, float fade, Color colour, Vector3 motion)
        {
            blendMode = blend;
            Sprite = sprite;
            // Origin never changes; Update recomputes WorldPosition from it each time rather than
            // adding to it.
            Origin = position;
            WorldPosition = position;
            RotationRate = rotation;
            Motion = motion;
            ZoomRate = zoom;
            FadeRate = fade;
            Colour = colour;
            Born = DateTime.Now;
        }


        public void Update(GameTime gameTime, Viewport VP, Matrix CameraProj, Matrix CameraView, float vpShift)
        {
            Age = DateTime.Now - Born;

            if(Age > TimeSpan.FromSeconds(5))
            {
                killMe = true;
            }

            // Milliseconds of this frame's step, e.g. about 16.7 at 60 updates a second.
            float elapsed = (float)gameTime.ElapsedGameTime.TotalMilliseconds;

            // The rates are per millisecond, so zoom, rotation and fade grow steadily with age.
            Zoom += ZoomRate * elapsed;
            Rotation += RotationRate * elapsed;
            Fade += FadeRate * elapsed;
            if(blendMode == ParticleBlendMode.Additive)
            {
                // Fade starts at zero, so the first frame divides by zero unless FadeRate and the
                // frame step are both non-zero.
                CurrentColour = Colour.ToVector3() / Fade;
                // The float constructor clamps to 0..1, so an alpha of 255f means fully opaque,
                // while the colour channels dim as Fade grows.
                currentColour = new Color(CurrentColour.X, CurrentColour.Y, CurrentColour.Z, 255f);

            }
            if(blendMode == ParticleBlendMode.Alpha)
            {
                CurrentColour = Colour.ToVector3() / Fade;
                // Here the alpha is also 1/Fade, so at Fade 4 the colour channels and the opacity
                // are all a quarter.
                currentColour = new Color(CurrentColour.X, CurrentColour.Y, CurrentColour.Z, 1f / Fade);

            }

            // Gravity adds 9.8 a second to +Y.
            Motion.Y += 9.8f * elapsed / 1000;
            // Age in seconds, fractions included, times the motion.
            WorldPosition = Origin + (((Age.Milliseconds/1000f) + Age.Seconds) * Motion);

            Vector3 sp = VP.Project(WorldPosition, CameraProj, CameraView, Matrix.Identity);
            // Viewport.Project gives a depth Z below 1 for points nearer than the far plane; for
            // other points ScreenPosition keeps its last value.
            if(sp.Z < 1.0f)
            {
                ScreenPosition.X = sp.X - vpShift;
                ScreenPosition.Y = sp.Y;
            }

        }


        public void Draw(SpriteBatch spriteBatch)
        {
            if (Age.TotalSeconds < 2)
            {
                // The origin is the centre of the sprite, so rotation and Zoom scale act around
                // the projected point.
                spriteBatch.Draw(Sprite, ScreenPosition, null, currentColour, Rotation, new Vector2(Sprite.Width / 2, Sprite.Height / 2), Zoom, SpriteEffects.None, 0);
            }
        }



    }
}
