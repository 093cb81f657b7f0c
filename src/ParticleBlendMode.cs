/*
 * Declares an enum choosing alpha or additive blending.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BlazingBalls
{
    public enum ParticleBlendMode
    {
        /// <summary>
        /// Zero, hence the default value.
        /// </summary>
        Alpha,
        Additive,
    }
}
