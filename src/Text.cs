/*
 * A string with a screen position and a colour that defaults to white.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BlazingBalls
{
    public class Text
    {
        public Vector2 Pos;
        public string Str;
        public Color Color = Color.White;

        public Text(Vector2 p, string s)
        {
            Pos = p;
            Str = s;
        }
    }
}
