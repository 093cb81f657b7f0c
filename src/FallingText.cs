/*
 * A text label that drops and fades. Each Update adds a fixed downward acceleration and lowers the
 * opacity, and Draw renders the text in white at that opacity.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BlazingBalls
{
    public class FallingText
    {
        string text;
        public float currentColour;
        Color screenColour;
        Vector2 screenPosition;
        Vector2 screenVelocity;
        public int player;

        public FallingText(string Text, Vector2 ScreenStart, int forPlayer)
        {
            text = Text;
            currentColour = 0.95f;
            screenPosition = ScreenStart;
            screenVelocity = new Vector2(0, 0);
            screenColour = Color.White;
            player = forPlayer;
        }


        public void Update()
        {
            // Starting at rest, after 60 updates the speed is 3.78 and the text has dropped about
            // 115 pixels.
            screenVelocity.Y += 0.063f;
            screenPosition += screenVelocity;
            // The alpha decays by 2% per call, so 0.95 becomes about 0.28 after 60 updates.
            currentColour *= 0.98f;
            screenColour = (new Color(1, 1, 1, currentColour));
        }


        public void Draw(SpriteBatch batch, SpriteFont font)
        {
            batch.DrawString(font, text, screenPosition, screenColour);
        }
    }

}
