/*
 * Plays sound effects from XACT wave and sound banks and cycles background songs through
 * MediaPlayer. init loads the banks and songs, and StartMusic and PlayMenuMusic call it on first
 * use. Update and every Play method use the loaded engine and sound bank, so one of those three
 * must run first. Called repeatedly, Update starts the next song in the library when none has been
 * started and cycling is active. After nextSongCheck it also polls MediaPlayer to learn whether a
 * song has ended or other music is playing. PlayMenuMusic, Kill and PlayGameOver switch the cycle
 * off, and StartMusic switches it on.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Content;
using System.Diagnostics;



namespace BlazingBalls
{
    public class SFXEngine
    {
        private AudioEngine sfxEngine;
        /// <summary>
        /// Sizes songLibrary and is the point where the song index wraps, so it must match the
        /// number of songs that init loads.
        /// </summary>
        private int songCount = 4;

        public bool active;
        /// <summary>
        /// Starts at -1 so that the first song started is index 0.
        /// </summary>
        private int currentSong = -1;
        /// <summary>
        /// Set once a song has been started or music is seen playing; Update starts another song
        /// only after this is cleared.
        /// </summary>
        public bool playTriggered;
        public bool muted;

        private WaveBank sfxWaveBank;
        private SoundBank sfxSoundBank;

        private Song[] songLibrary;
        private Song menuMusic;

        private ContentManager content;
        /// <summary>
        /// The earliest time at which Update will start a song or check the player state again.
        /// </summary>
        private DateTime nextSongCheck;
        private float defaultVolume;

        private bool initialized = false;

        private Cue warpCue;
        private Cue coinCue;

        public SFXEngine(ContentManager Content)
        {
            content = Content;
            active = true;
            songLibrary = new Song[songCount];
            // The volume at construction, used as the base by SetVolumeLow and SetVolumeNormal.
            defaultVolume = MediaPlayer.Volume;
        }

        public void init()
        {
            Trace.WriteLine("Initialzing music engine...");
            sfxEngine = new AudioEngine(@"Content\Audio\BBSounds.xgs");
            sfxWaveBank = new WaveBank(sfxEngine, @"Content\Audio\InGameSFX.xwb");
            sfxSoundBank = new SoundBank(sfxEngine, @"Content\Audio\InGameSFX.xsb");

            songLibrary[0] = content.Load<Song>("Audio\\BBXE");
            songLibrary[1] = content.Load<Song>("Audio\\DandB");
            songLibrary[2] = content.Load<Song>("Audio\\RD");
            songLibrary[3] = content.Load<Song>("Audio\\TSTHT");
            MediaPlayer.IsRepeating = false;
            menuMusic = content.Load<Song>("Audio\\Menu");
            initialized = true;
            Trace.WriteLine("Done!");
        }

        public void Update(GameTime gameTime)
        {
            // Runs before any other check, so init must already have run or this call meets a null
            // engine.
            sfxEngine.Update();

            if (active)
            {
                if (MediaPlayer.GameHasControl)
                {
                    if (!muted)
                    {
                        if (!playTriggered)
                        {
                            if (nextSongCheck < DateTime.Now)
                            {
                                // The index wraps after the last song: 0, 1, 2, 3, 0, and so on.
                                currentSong += 1;
                                if (currentSong >= songCount)
                                {
                                    currentSong = 0;
                                }
                                MediaPlayer.Play(songLibrary[currentSong]);
                                playTriggered = true;
                                // Ten seconds pass before the check below looks at the player
                                // state again.
                                nextSongCheck = DateTime.Now + new TimeSpan(0, 0, 10);
                            }
                        }
                    }
                }
            }

            // Once the wait has passed, a stopped player clears playTriggered so that the next
            // call starts the following song. A playing one, whether this song or music not
            // started here, pushes the next look back five seconds. A paused player, as after
            // Mute, changes nothing.
            if (nextSongCheck < DateTime.Now)
            {
                if (MediaPlayer.State == MediaState.Stopped)
                {
                    if (active)
                    {
                        playTriggered = false;
                    }
                }
                if (MediaPlayer.State == MediaState.Playing)
                {
                    if (active)
                    {
                        playTriggered = true; //car radio is playing. 
                        nextSongCheck = DateTime.Now + new TimeSpan(0, 0, 5); //check back in 5 seconds
                    }
                }
            }

            if (active)
            {
                if (MediaPlayer.GameHasControl)
                {
                }
            }
        }

        public void Mute()
        {
            muted = true;
            // Pausing rather than stopping keeps Update's stopped check from moving on to the next
            // song while muted.
            if (MediaPlayer.State == MediaState.Playing)
            { 
                MediaPlayer.Pause(); 
            }
        }

        public void UnMute()
        {
            muted = false;
            if (MediaPlayer.State == MediaState.Paused)
            { 
                MediaPlayer.Resume(); 
            }        
        }

        public void StartMusic()
        {
            if (!initialized)
            {
                init();
            }
            muted = false;
            active = true;
            // Setting the check time to now and stopping the player lets the next Update see
            // Stopped, clear any playTriggered left set, and then start the next song.
            nextSongCheck = DateTime.Now;
            MediaPlayer.Stop();
            // Songs must not repeat; otherwise the player would never report Stopped and the cycle
            // would not advance.
            MediaPlayer.IsRepeating = false;

        }

        public void PlayMenuMusic()
        {
            if (!initialized)
            {
                init();
            }
            // Clearing active stops Update from starting or tracking songs while the menu song
            // loops.
            active = false;
            // ensure player has control
            if (MediaPlayer.GameHasControl)
            {
                // set to looping
                MediaPlayer.IsRepeating = true;
                MediaPlayer.Play(this.menuMusic);
            }
        }

        public void SetVolumeLow()
        {
            if (MediaPlayer.GameHasControl)
            {
                // One fifth of the saved volume, so 1.0 becomes 0.2.
                MediaPlayer.Volume = defaultVolume / 5;
            }
        }

        public void SetVolumeNormal()
        {
            if (MediaPlayer.GameHasControl)
            {
                MediaPlayer.Volume = defaultVolume;
            }
        }

        public void PlayBounce()
        {
            // Each call fetches its own cue by name from the sound bank and plays it.
            Cue newSound = sfxSoundBank.GetCue("Bounce_01");
            newSound.Play();
        }

        public void PlayABounce()
        {
            Cue newSound = sfxSoundBank.GetCue("Bounce_02");
            newSound.Play();
        }

        public void PlayThree()
        {
            Cue newSound = sfxSoundBank.GetCue("three");
            newSound.Play();
        }

        public void PlayTwo()
        {
            Cue newSound = sfxSoundBank.GetCue("two");
            newSound.Play();
        }

        public void PlayOne()
        {
            Cue newSound = sfxSoundBank.GetCue("one");
            newSound.Play();
        }

        public void PlayGo()
        {
            Cue newSound = sfxSoundBank.GetCue("go");
            newSound.Play();
        }

        public void PlayWarp()
        {
            // The cue is kept in warpCue, replacing the previous one, whereas most effects keep no
            // reference.
            warpCue = sfxSoundBank.GetCue("Warp_01");
            warpCue.Play();
        }

        public void PlayCoins()
        {
            coinCue = sfxSoundBank.GetCue("coins");
            coinCue.Play();
        }

        public void PlayDeath()
        {
            Cue newSound = sfxSoundBank.GetCue("death");
            newSound.Play();
        }

        public void PlayGameOver()
        {
            // Kill runs first so that the music stops and Update does not start another song over
            // the game-over sound.
            Kill();

            Cue newSound = sfxSoundBank.GetCue("Game Over");
            newSound.Play();
        }

        public void PlayScoreAdd()
        {
            Cue newSound = sfxSoundBank.GetCue("ScoreAdd");
            newSound.Play();
        }

        public void PlayReverse()
        {
            Cue newSound = sfxSoundBank.GetCue("Reverse");
            newSound.Play();
        }

        public void Kill()
        {
            // Only a playing song is stopped and a paused one stays paused, but clearing active
            // still ends the cycle.
            if (MediaPlayer.State == MediaState.Playing)
            { 
                MediaPlayer.Stop(); 
            }
            active = false;
        }

    }

}
