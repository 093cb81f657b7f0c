/*
 * Serializable holder for sound-effect and music volume, both starting at 1.0.
 */
using System;

namespace BlazingBalls
{
    [Serializable()]
    public class Options
    {
        public float sfxVol;
        public float musicVol;

        public Options()
        {
            sfxVol = 1.0f;
            musicVol = 1.0f;
        }
    }
}
