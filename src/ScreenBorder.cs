/*
 * Draws a rectangular frame from tiled pieces of one texture along a list of points and slowly
 * cycles its tint. The constructor cuts the texture into four corner rectangles and four 10-pixel
 * side pieces. Draw walks each pair of consecutive points, picks a side piece from the segment's
 * axis and direction, tiles it, then stamps corners at the first four points. Each Draw call also
 * steps borderColour toward one of seven presets, so it updates state as well as rendering.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BlazingBalls
{
    public class ScreenBorder
    {
        /// <summary>
        /// Draw indexes points[0] to points[3], so at least four are needed, in the order
        /// bottom-left, top-left, top-right, bottom-right. The edge from the last point back to the
        /// first is only tiled if that point is repeated at the end.
        /// </summary>
        public List<Vector2> points;

        Texture2D sourceTexture;

        Rectangle topLeft;
        Rectangle topRight;
        Rectangle topHoriz;

        Rectangle bottomLeft;
        Rectangle bottomRight;
        Rectangle bottomHoriz;

        Rectangle leftVert;
        Rectangle rightVert;

        int cornerSize;
        Rectangle source;

        /// <summary>
        /// Scratch values, overwritten for each segment inside Draw.
        /// </summary>
        Vector2 direction;
        int length;

        public Color borderColour;
        /// <summary>
        /// Index into borderPresetColours of the colour being faded toward.
        /// </summary>
        int targetColour;
        /// <summary>
        /// Counts Draw calls since targetColour last changed.
        /// </summary>
        int colourSwitch;

        Color[] borderPresetColours = new Color[7];

        public ScreenBorder(Texture2D SourceTexture, int CornerSize, List<Vector2> Points)
        {
            sourceTexture = SourceTexture;
            points = Points;
            cornerSize = CornerSize;

            // BorderSource holds a corner in each of its corners and the 10-pixel side pieces between
            // them, so it is cornerSize * 2 + 10 pixels square.
            topLeft = new Rectangle(0, 0, cornerSize, cornerSize);
            topHoriz = new Rectangle(cornerSize, 0, 10, cornerSize);
            topRight = new Rectangle(cornerSize + 10, 0, cornerSize, cornerSize);
            leftVert = new Rectangle(0, cornerSize, cornerSize, 10);
            rightVert = new Rectangle(cornerSize + 10, cornerSize, cornerSize, 10);
            bottomLeft = new Rectangle(0, cornerSize + 10, cornerSize, cornerSize);
            bottomHoriz = new Rectangle(cornerSize, cornerSize + 10, 10, cornerSize);
            bottomRight = new Rectangle(cornerSize + 10, cornerSize + 10, cornerSize, cornerSize);

            borderColour = Color.LightBlue;

            borderPresetColours[0] = Color.White;
            borderPresetColours[1] = Color.Red;
            borderPresetColours[2] = Color.Green;
            borderPresetColours[3] = Color.Blue;
            borderPresetColours[4] = Color.Yellow;
            borderPresetColours[5] = Color.Purple;
            borderPresetColours[6] = Color.Cyan;

            targetColour = 0;
            colourSwitch = 0;

        }

        public void Draw(SpriteBatch spriteBatch)
        {
            for (int i = 0; i < points.Count() - 1; i++)
            {
                direction = points[i + 1] - points[i];
                direction.Normalize();

                length = (int)Vector2.Distance(points[i + 1], points[i]);

                // A segment that is not axis-aligned matches neither branch below and keeps this
                // empty rectangle.
                source = new Rectangle();

                // Upward segments use leftVert and downward ones rightVert, so a clockwise outline
                // gets its left and right side pieces.
                if (direction.X == 0)//vert
                {
                    if (direction.Y > 0)
                    {
                        source = rightVert;
                    }
                    if (direction.Y < 0)
                    {
                        source = leftVert;
                    }
                }

                if (direction.Y == 0)//horiz
                {
                    if (direction.X > 0)
                    {
                        source = topHoriz;
                    }
                    if (direction.X < 0)
                    {
                        source = bottomHoriz;
                    }
                }

                // Tiles are placed every 10 pixels along the segment, and the last one starts
                // below the truncated length. The right and bottom pieces sit inside the outline,
                // since on this platform the title-safe area is the whole view.
                for (int j = 0; j < length; j += 10)
                {
                    // The offset moves the right and bottom pieces inward. For a downward segment
                    // the tile moves left by its width, and for a leftward one it moves up by its
                    // height.
                    spriteBatch.Draw(sourceTexture,
                        points[i] + (direction * j) - new Vector2(direction.Y > 0 ? source.Width : 0, direction.X < 0 ? source.Height : 0),
                        source,
                        borderColour,
                        0f,
                        Vector2.Zero,
                        1f,
                        SpriteEffects.None,
                        1f);
                }
            }

            // Each corner is shifted by its own size so it sits inside the outline. The
            // bottom-left is lifted by its height, and the top-right is moved left by its width.
            spriteBatch.Draw(sourceTexture,
                points[0] - new Vector2(0, bottomLeft.Height),
                bottomLeft,
                borderColour,
                0f,
                Vector2.Zero,
                1f,
                SpriteEffects.None,
                1f);

            spriteBatch.Draw(sourceTexture,
                points[1],
                topLeft,
                borderColour,
                0f,
                Vector2.Zero,
                1f,
                SpriteEffects.None,
                1f);

            spriteBatch.Draw(sourceTexture,
                points[2] - new Vector2(topRight.Width, 0),
                topRight,
                borderColour,
                0f,
                Vector2.Zero,
                1f,
                SpriteEffects.None,
                1f);

            spriteBatch.Draw(sourceTexture,
                points[3] - new Vector2(bottomRight.Width, bottomRight.Height),
                bottomRight,
                borderColour,
                0f,
                Vector2.Zero,
                1f,
                SpriteEffects.None,
                1f);

            // The fade runs once per Draw call, so its speed depends on how often Draw is called.
            borderColour = InterpolateColour(borderColour, borderPresetColours[targetColour]);

            colourSwitch++;

            // The check comes after the increment, so the target changes every 51 calls and wraps
            // from 6 back to 0.
            if (colourSwitch > 50)
            {
                targetColour++;

                if (targetColour > 6)//its 7 colours
                {
                    targetColour = 0;
                }
                colourSwitch = 0;
            }



        }
        public Color InterpolateColour(Color current, Color target)
        {
            // Integer division moves each channel by a fiftieth of the gap, rounded toward zero.
            // From 100 to a target of 255 the step is 155 / 50 = 3, giving 103. Once the gap is
            // under 50 the step is 0, so the colour stops short of the target.
            float r = current.R + ((target.R - current.R) / 50);
            float g = current.G + ((target.G - current.G) / 50);
            float b = current.B + ((target.B - current.B) / 50);
            float a = current.A + ((target.A - current.A) / 50);

            // Each channel moves from current toward target without passing it, so the byte casts
            // stay within 0 to 255.
            Color output = new Color((byte)r, (byte)g, (byte)b, (byte)a);

            return output;
        }
    }
}
