/*
 * Holds one player's ball, camera, controller, score and level-timing state, plus a list of
 * fireworks. Initialize must run first, because it creates the camera and the fireworks list and
 * sets three lives. Reset returns the ball, its direction and the countdown flags to the start but
 * leaves lives, score and the level clock alone. StartLevel does the same and also restarts the
 * level clock and clears the completion state. Both place the ball 100 units up and set
 * engageLevel four seconds ahead.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace BlazingBalls
{
    public class Player
    {

        public int lives;
        public int jumps;
        public int score;
        public Gamer gamer;
        public GamerProfile gamerProfile;
        public ScreenBorder border;
        public Microsoft.Xna.Framework.PlayerIndex controller;
        public Vector3 ballPosition;
        public Vector3 ballVelocity;
        public Vector3 ballDirection;
        public Vector3 up;
        public Vector3 right;
        public PlayerCam Camera;
        public float drag; // the opposite of friction
        public List<int> powerUps;
        public Matrix world;
        public float ballMass;
        public Microsoft.Xna.Framework.Input.GamePadState currentGamePadState;
        public Microsoft.Xna.Framework.Input.GamePadState lastGamePadState;
        public bool controllingBall, levelCompleted, tidyComplete;
        public DateTime levelStarted, levelFinished, addFireUntil, nextScoreIncrease, engageLevel;
        public bool addFire;
        public TimeSpan levelElapsed;
        public float elasticity;
        public float currentMainRotation;
        public Matrix ballMatrix;
        public Viewport gameViewPort;
        public Vector3 ColouredLight;
        /// <summary>
        /// Countdown flags, all cleared by both Reset and StartLevel.
        /// </summary>
        public bool three, two, one, go;
        public bool deathplayed;
        public bool awaitingRestart;
        public TimeSpan restartTimer;
        public List<Firework> fireworks;
        public int selectedViewOffset;


        public void Initialize()
        {
            selectedViewOffset = 0;
            lives = 3;
            // The ball begins moving one unit along -Z, down the track.
            ballVelocity = Vector3.Forward;
            ballPosition = Vector3.Zero + Vector3.Up * 100;
            ballMass = 10;
            controllingBall = true;
            drag = 0.995f;
            
            // The camera starts at the origin looking along (0, 30, -1500), slightly up and far
            // ahead along -Z, with an aspect ratio of 1.
            Camera = new PlayerCam(1.0f, Vector3.Zero, new Vector3(0, 30, -1500));
            engageLevel = DateTime.Now + new TimeSpan(0, 0, 4);
            ballDirection = Vector3.Forward;
            up = Vector3.Up;
            right = Vector3.Right;

            fireworks = new List<Firework>();
        }

        public void Reset(bool IsTwoPlayer, int PlayerNumber)
        {
            deathplayed = false;
            ballVelocity = Vector3.Forward;
            ballPosition = Vector3.Zero + Vector3.Up * (100);
            // In a single-player game the ball stays at x 0; with two players, player 0 starts at
            // x -20 and player 1 at x 20.
            if (IsTwoPlayer && PlayerNumber == 0)
            {
                ballPosition += Vector3.Left * (20);
            }
            if (IsTwoPlayer && PlayerNumber == 1)
            {
                ballPosition += Vector3.Right * (20);
            }
            ballMass = 10;
            controllingBall = true;
            drag = 0.995f;
            engageLevel = DateTime.Now + new TimeSpan(0, 0, 4);
            three = false; two = false; one = false; go = false;
            ballDirection = Vector3.Forward;
            up = Vector3.Up;
            right = Vector3.Right;
        }

        public void StartLevel(bool IsTwoPlayer, int PlayerNumber)
        {
            tidyComplete = false;
            ballVelocity = Vector3.Forward;
            ballPosition = Vector3.Zero + Vector3.Up * (100);
            if (IsTwoPlayer && PlayerNumber == 0)
            {
                ballPosition += Vector3.Left * (20);
            }
            if (IsTwoPlayer && PlayerNumber == 1)
            {
                ballPosition += Vector3.Right * (20);
            }            
            ballMass = 10;
            controllingBall = true;
            drag = 0.995f;
            levelStarted = DateTime.Now;
            levelCompleted = false;
            // levelFinished and levelElapsed go back to their default zero values.
            levelFinished = new DateTime();
            levelElapsed = new TimeSpan();
            engageLevel = DateTime.Now + new TimeSpan(0, 0, 4);
            three = false; two = false; one = false; go = false; deathplayed = false;
            ballDirection = Vector3.Forward;
            up = Vector3.Up;
            right = Vector3.Right;
        }

        public void Update()
        {
            // Decays the light colour by 2% per call, to about half after 35 calls.
            ColouredLight *= 0.98f;
        }
    }
}
