/*
 * A chase camera that holds a view matrix, a projection matrix and a frustum rebuilt from them.
 * Each Update eases the position toward a target and re-aims the view.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BlazingBalls
{
    public class PlayerCam
    {
        public Matrix View;
        public Matrix Projection;
        public Vector3 Position, LookAtOffset;
        public float Height;
        public BoundingFrustum viewFrustum;
        private Vector3 returnVector;


        public PlayerCam(float aspect, Vector3 pos, Vector3 lookat)
        {
            this.Position = pos;
            this.LookAtOffset = lookat;
            // A 45-degree field of view, with the near plane at 1 and the far plane at 3000.
            this.Projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, aspect, 1, 3000);
            this.View = Matrix.CreateLookAt(pos, pos + (lookat), Vector3.Up);
            this.Height = 45.0f;
            this.viewFrustum = new BoundingFrustum(Matrix.Identity);
        }

        /// <summary>
        /// Moves 1/blend of the remaining distance per call: with current 0, target 100 and blend 4
        /// the result is 25, then 43.75 on the next call.
        /// </summary>
        public Vector3 InterpolatePosition(Vector3 current, Vector3 target, int blend)
        {
            float newX = current.X + ((target.X - current.X) / blend);
            float newY = current.Y + ((target.Y - current.Y) / blend);
            float newZ = current.Z + ((target.Z - current.Z) / blend);
            returnVector = new Vector3(newX, newY, newZ);
            return returnVector;
        }

        public void Update(Vector3 pos, int blend, bool menuMode, float offset)
        {
            if (Height < 10.0f) { Height = 10.0f; }
            if (Height > 150.0f) { Height = 150.0f; }

            // The aim offset comes from the position before easing. Its x follows that position,
            // its y is 10 minus the height and its z is -2 times offset, so at height 40 and
            // offset 50 the camera looks along (x, -30, -100).
            Vector3 targetPosition = Position;
            targetPosition.Y = 10 + -Position.Y;
            targetPosition.Z = offset * -2;

            Position = InterpolatePosition(Position, pos, blend);

            if (menuMode)
            {
                View = Matrix.CreateLookAt(Position, Position + (LookAtOffset), Vector3.Up);
            }
            if (!menuMode)
            {
                View = Matrix.CreateLookAt(Position, Position + (targetPosition), Vector3.Up);
            }

            viewFrustum = new BoundingFrustum(View * Projection);

        }
    }
}
