/*
 * Holds a row of block characters and a world matrix slot for each character, filled by
 * LevelData.SetLevel.
 */
using Microsoft.Xna.Framework;

namespace BlazingBalls
{
    public class BackdropRow
    {
        public string block;
        public Matrix[] world;

        public BackdropRow(string rowdata)
        {
            block = rowdata;
            world = new Matrix[rowdata.Length];
        }
    
    }
}
