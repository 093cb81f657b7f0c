/*
 * Builds a playable level. SetLevel reads the track layout from a text file, one line per row, and
 * derives from it the scenery rows, a floor grid, a world matrix for every track and scenery cell,
 * the placement of the end-of-level screen and randomly placed coins. Rows run along -Z, 20 units
 * apart, and each character of a row is a cell 20 units across. The last row starting with 'F'
 * marks the finish: it gets an 'E' in its scenery and limits where coins may go. SetLevel replaces
 * every list, so calling it again loads another level.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using System.IO;
using System.Linq;

namespace BlazingBalls
{
    /// <summary>
    /// One track row: the cell characters as read from the file and one world matrix slot per
    /// character, filled by SetLevel.
    /// </summary>
    public class LevelRow
    {
        public string block;
        public Matrix[] world;

        public LevelRow(string rowdata)
        {
            block = rowdata;
            world = new Matrix[rowdata.Length];
        }

    }

    public class LevelData
    {
        public List<LevelRow> levelMap; //The track elements layed out in Z-axis rows
        public List<BackdropRow> backdropMap; // the scenery outside the track
        public List<BackdropRow> floorMap; // The floor the level plays on. 
        /// <summary>
        /// World positions of coin pickups; this list stays empty for level 99.
        /// </summary>
        public List<Vector3> coinMap; 
        public int rowcount;
        /// <summary>
        /// Target time, set per level number in SetLevel and kept from the previous call when the
        /// number matches no level.
        /// </summary>
        public TimeSpan parTime;
        /// <summary>
        /// Placement of the end screen, centred on the finish row.
        /// </summary>
        public Matrix vidScreenWorld;

        /// <summary>
        /// Fills levelMap with the lines of LevelData//BBXELevel{level}.TXT, one LevelRow per line
        /// in file order; a missing file makes File.Open throw before levelMap is cleared.
        /// </summary>
        private void GetLevelDataFromFile(int level)
        {
            string filename = "LevelData//BBXELevel" + level.ToString().Trim() + ".TXT";
            FileStream fileStream = OpenTitleFile(filename, FileMode.Open, FileAccess.Read);
            StreamReader streamReader = new StreamReader(fileStream);
            levelMap.Clear();
            while (!streamReader.EndOfStream)
            {
                levelMap.Add(new LevelRow(streamReader.ReadLine()));
            }
            streamReader.Dispose();
            fileStream.Close();
        }

        /// <summary>
        /// Resolves the name against AppContext.BaseDirectory, so loading does not depend on the
        /// current working directory.
        /// </summary>
        private static FileStream OpenTitleFile(string filename, FileMode mode,
                                                                     FileAccess access)
        {
            string titlePath = System.IO.Path.Combine(AppContext.BaseDirectory, filename);
            return File.Open(titlePath, mode, access);
        }
        /// <summary>
        /// Level numbers 0 to 19 load files 1 to 20 with their par times, and 99 loads file 99 and
        /// gets no coins. Any other number reads no file, which leaves every map empty and keeps
        /// the previous parTime.
        /// </summary>
        public void SetLevel(int levelNumber)
        {
            levelMap = new List<LevelRow>(); levelMap.Clear();
            backdropMap = new List<BackdropRow>(); backdropMap.Clear();
            coinMap = new List<Vector3>(); coinMap.Clear();

            if (levelNumber == 99)
            {
                GetLevelDataFromFile(99);
                parTime = new TimeSpan(0,0, 45);
            }
           


            if (levelNumber == 0)
            {
                GetLevelDataFromFile(1); parTime = new TimeSpan(0, 1, 10);
            }
            if (levelNumber == 1)
            {
                GetLevelDataFromFile(2); parTime = new TimeSpan(0, 1, 2);
            }
            if (levelNumber == 2)
            {
                GetLevelDataFromFile(3); parTime = new TimeSpan(0, 0, 45);
            }
            if (levelNumber == 3)
            {
                GetLevelDataFromFile(4); parTime = new TimeSpan(0, 0, 45);
            }
            if (levelNumber == 4)
            {
                GetLevelDataFromFile(5); parTime = new TimeSpan(0, 0, 25);
            }
            if (levelNumber == 5)
            {
                GetLevelDataFromFile(6); parTime = new TimeSpan(0, 0, 25);
            }
            if (levelNumber == 6)
            {
                GetLevelDataFromFile(7); parTime = new TimeSpan(0, 0, 20);
            }
            if (levelNumber == 7)
            {
                GetLevelDataFromFile(8); parTime = new TimeSpan(0, 0, 24);
            }
            if (levelNumber == 8)
            {
                GetLevelDataFromFile(9); parTime = new TimeSpan(0, 0, 25);
            }
            if (levelNumber == 9)
            {
                GetLevelDataFromFile(10); parTime = new TimeSpan(0, 0, 56);
            }
            if (levelNumber == 10)
            {
                GetLevelDataFromFile(11); parTime = new TimeSpan(0, 0, 25);
            }
            if (levelNumber == 11)
            {
                GetLevelDataFromFile(12); parTime = new TimeSpan(0, 1, 0);
            }
            if (levelNumber == 12)
            {
                GetLevelDataFromFile(13); parTime = new TimeSpan(0, 0, 17);
            }
            if (levelNumber == 13)
            {
                GetLevelDataFromFile(14); parTime = new TimeSpan(0, 0, 27);
            }
            if (levelNumber == 14)
            {
                GetLevelDataFromFile(15); parTime = new TimeSpan(0, 0, 27);
            }
            if (levelNumber == 15)
            {
                GetLevelDataFromFile(16); parTime = new TimeSpan(0, 0, 35);
            }
            if (levelNumber == 16)
            {
                GetLevelDataFromFile(17); parTime = new TimeSpan(0, 0, 55);
            }
            if (levelNumber == 17)
            {
                GetLevelDataFromFile(18); parTime = new TimeSpan(0, 1, 8);
            }
            if (levelNumber == 18)
            {
                GetLevelDataFromFile(19); parTime = new TimeSpan(0, 1, 15);
            }
            if (levelNumber == 19)
            {
                GetLevelDataFromFile(20); parTime = new TimeSpan(0, 1, 25);
            }
            
            
            // padMin and padMax span every row, so matrices are generated for the whole level.
            int padMin = 0;
            int padMax = levelMap.Count();
            // This stays 100 unless some row starts with 'F'; otherwise it becomes the index of
            // the last such row.
            int endSceneAt = 100;
            
            // Create Backdrops array
            for (int buildRow = 0; buildRow < levelMap.Count(); buildRow++)
            {
                // Every track row gets exactly one 19-character scenery row, so backdropMap and
                // levelMap share indices; the two 'w' walls sit at characters 5 and 13.
                if (levelMap[buildRow].block.Substring(0, 1) != "F")
                {
                    backdropMap.Add(new BackdropRow("     w       w     "));
                }
                if (levelMap[buildRow].block.Substring(0, 1) == "F")
                {
                    backdropMap.Add(new BackdropRow("     w   E   w     "));
                    endSceneAt = buildRow;
                }
            
            }

            // One floor row of five 155-unit tiles per three track rows. Tile x runs -310, -155,
            // 0, 155, 310 at height -50, and floor row r sits at z = -155r, so 30 track rows give
            // 10 floor rows.
            floorMap = new List<BackdropRow>();

            for (int rFloor = 0; rFloor < levelMap.Count() / 3; rFloor++)
            {

                floorMap.Add(new BackdropRow("FFFFF"));
                for (int c = 0; c < 5; c++)
                {
                    floorMap[rFloor].world[c] = (Matrix.Identity
                    * Matrix.CreateTranslation(new Vector3((c * 155) - 310, -50, rFloor * -155)));
                }
            }



            // Vector3.Forward is -Z and Vector3.Left is -X, so row 3, column 0 lands at (40, -5,
            // -60), and column 2 of a five-character row lands at x 0.
            for (int buildRow = padMin; buildRow < padMax; buildRow++)
            {
                // Generate Track World Matrices
                for (int c = 0; c < levelMap[buildRow].block.Length; c++)
                {
                    levelMap[buildRow].world[c] =
                        (Matrix.Identity
                        * Matrix.CreateTranslation((Vector3.Zero)
                        + (Vector3.Forward * (buildRow * 20))
                        + (Vector3.Left * ((c * 20) - 40))
                        + (Vector3.Down * 5))
                        );
                }


                // Generate Backdrop World Matrices
                for (int i = 0; i < backdropMap[buildRow].block.Length; i++)
                {
                    // Scenery uses the same row spacing with an offset of 180, which puts
                    // character 9 at x 0 and the walls at characters 5 and 13 at x 80 and -80, 10
                    // units down.
                    backdropMap[buildRow].world[i] =
                        (Matrix.Identity
                        * Matrix.CreateTranslation((Vector3.Zero)
                        + (Vector3.Forward * (buildRow * 20))
                        + (Vector3.Left * ((i * 20) - 180))
                        + (Vector3.Down * 10))
                        );

                    // generate video screen world matrices
                    if (buildRow == endSceneAt)
                    {
                        vidScreenWorld = (Matrix.Identity
                                * Matrix.CreateTranslation((Vector3.Zero)
                                + (Vector3.Forward * (buildRow * 20))
                                + (Vector3.Down * 10)));
                    }
                }

            }

            // Generate Coins
            if (levelNumber < 99)
            {
                Random rPosition = new Random();

                // One coin per 14 track rows, rounded down, so 60 rows give 4 coins.
                for (int cCount = 0; cCount < levelMap.Count() / 14; cCount++)
                {
                    bool validPosition = false;
                    while (validPosition == false)
                    {
                        // A candidate is a random row before the finish row and one of the first
                        // five columns. The loop retries until that cell is neither ' ' nor '.',
                        // and two coins may land on the same cell.
                        int rRow = rPosition.Next(endSceneAt); int rLoc = rPosition.Next(5);
                        if ((levelMap[rRow].block[rLoc] != ' ') && (levelMap[rRow].block[rLoc] != '.')) { validPosition = true; }
                        if (validPosition == true)
                        {
                            // Subtracting 2 centres the column the same way the track matrices do:
                            // column 0 becomes -2, which gives x 40 like the track's column 0, and
                            // y 15 puts the coin 20 above the track's -5.
                            rLoc -= 2;
                            Vector3 cVector = (Vector3.Zero)
                                    + (Vector3.Forward * (rRow * 20))
                                    + (Vector3.Left * (rLoc * 20))
                                    + (Vector3.Up * 15);

                            coinMap.Add(cVector);
                        }
                    }
                }
            }
        }
    }
}
