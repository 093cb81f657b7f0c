/*
 * Holds one menu entry's positions, colours, texts and button labels, and moves its drawn position
 * and colour toward caller-set targets each time Update is called. Each call closes one twentieth
 * of the remaining gap, so movement slows as it nears the target. Colour steps are rounded away
 * from zero, so colours reach their target exactly.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BlazingBalls
{
    public class MenuTile
    {
        //Global positional variables
        public Vector2 activeScreenPos;
        public Vector2 inactiveScreenPos;
        public Vector2 currentScreenPos;
        /// <summary>
        /// The constructor doesn't set this, so it is (0,0) until a caller assigns it.
        /// </summary>
        public Vector2 targetScreenPos;
        public Vector2 chosenScreenPos;
        public Vector2 dismissedScreenPos;

        //Global phrasing variables
        public String title;
        public String description;
        public Color activeColour;
        public Color inactiveColour;
        public Color currentColour;
        /// <summary>
        /// Also left unset by the constructor, so it starts as all-zero (transparent black).
        /// </summary>
        public Color targetColour;

        //Checkerboard tile selection source
        public Rectangle checkerSourceRect;

        //Button actions
        public String buttonAaction;
        public String buttonBaction;
        public String buttonXaction;
        public String buttonYaction;

        /// <summary>
        /// Fixed label positions assigned in the constructor; B and X share one spot.
        /// </summary>
        public Vector2 aAction;
        public Vector2 bAction;
        public Vector2 xAction;
        public Vector2 yAction;
        
        /// <summary>
        /// The tile starts at its inactive position and colour; targets are left for the caller.
        /// </summary>
        public MenuTile(Vector2 asp, Vector2 isp, Vector2 csp, Vector2 dsp, String ttl, String desc, Color ac, Color ic, String A, String B, String X, String Y)
        {
            //Position vars
            activeScreenPos = asp;
            inactiveScreenPos = isp;

            //Phrasing vars
            title = ttl;
            description = desc;

            //Background colour vars
            activeColour = ac;
            inactiveColour = ic;

            //Initial Display vars
            currentColour = inactiveColour;
            currentScreenPos = inactiveScreenPos;

            //Chosen movement vars
            chosenScreenPos = csp;
            
            //Dismissed movement vars
            dismissedScreenPos = dsp;

            //Checkerboard Image selection vars
            //Top half is activeScreenPos, lower half is inactiveScreenPos
            checkerSourceRect = new Rectangle(0, 0, 248, 128);

            //Action strings
            buttonAaction = A;
            buttonBaction = B;
            buttonXaction = X;
            buttonYaction = Y;

            //Action positions:
            aAction = new Vector2(320, 620);
            bAction = new Vector2(920, 620);
            xAction = new Vector2(920, 620);
            yAction = new Vector2(870, 620);
        }

        public void Update()
        {
            if (currentScreenPos != targetScreenPos)
            {
                currentScreenPos = InterpolatePosition(this.currentScreenPos, this.targetScreenPos);
            }

            if(currentColour != targetColour)
            {
                currentColour = InterpolateColour(this.currentColour, this.targetColour);
            }
        }

        public Vector2 InterpolatePosition(Vector2 current, Vector2 target)
        {
            // Example: current X 0 and target 100 give 5, then 9.75 on the next call.
            float newX = current.X + ((target.X - current.X) / 20);
            float newY = current.Y + ((target.Y - current.Y) / 20);

            Vector2 newPosition = new Vector2(newX, newY);
            return newPosition;
        }

        public Color InterpolateColour(Color current, Color target)
        {
            // A twentieth of each gap, rounded away from zero, so a gap under 20 still closes.
            float newR = current.R + ((target.R - current.R + Math.Sign(target.R - current.R) * 19) / 20);
            // Example: a gap of 3 gives (3 + 19) / 20 = 1 with integer division; a gap of -45
            // gives (-45 - 19) / 20 = -3, truncated toward zero.
            float newG = current.G + ((target.G - current.G + Math.Sign(target.G - current.G) * 19) / 20);
            float newB = current.B + ((target.B - current.B + Math.Sign(target.B - current.B) * 19) / 20);
            float newA = current.A + ((target.A - current.A + Math.Sign(target.A - current.A) * 19) / 20);

            // A step never exceeds its gap, so each value stays within 0–255 and the byte casts
            // don't wrap.
            Color newColour = new Color((byte)newR, (byte)newG, (byte)newB, (byte)newA);
            return newColour;

        }
    }
}
