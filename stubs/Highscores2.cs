// Stand-in for the Highscores2 library (highscores kept on a storage device and shared
// with peers over LIVE), with only the members the game calls. Storage works: scores
// live in memory and in highscores.txt in a folder (BLAZINGBALLS_STORAGE, else
// BlazingBalls/ under the local application data folder). Network finds no session here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace Highscores2
{
    public delegate void HighscoreEventHandler(object sender, HighscoreEventArgs e);
    public delegate void SessionEstablishedHandler(object sender, SessionEstablishedEventArgs e);
    public delegate void GamerEventHandler(object sender, GamerEventArgs e);

    public class Highscore
    {
        public Highscore(DateTime date, string gamertag, string gametype, int score, int data, string note)
        {
            Date = date;
            Gamertag = gamertag;
            Gametype = gametype;
            Score = score;
            Data = data;
            Note = note;
        }

        public DateTime Date { get; private set; }
        public string Gamertag { get; private set; }
        public string Gametype { get; private set; }
        public int Score { get; private set; }
        public int Data { get; private set; }
        public string Note { get; private set; }
    }

    public class HighscoreEventArgs : EventArgs
    {
        public bool FromNetwork { get; internal set; }
        public Highscore Score { get; internal set; }
        public int RankInGametype { get; internal set; }
        public int RankInGamertag { get; internal set; }
    }

    public class Storage : GameComponent
    {
        const string FileName = "highscores.txt";
        List<Highscore> scores = new List<Highscore>();
        string folder; // null while no storage is chosen

        Storage(Game game)
            : base(game)
        {
        }

        public static Storage Instance { get; private set; }

        public event EventHandler HighscoresChanged;
        public event EventHandler LoadComplete;
        public event EventHandler SaveComplete;
        public event EventHandler UserRefusedStorage;
        public event HighscoreEventHandler NewHighscoreFound;

        // The flag (the library's own option) has no use here.
        public static Storage Attach(Game game, bool flag)
        {
            Instance = new Storage(game);
            game.Components.Add(Instance);
            return Instance;
        }

        public void ReselectStorage()
        {
            string dir = Environment.GetEnvironmentVariable("BLAZINGBALLS_STORAGE")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BlazingBalls");
            try
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, FileName), "");
                folder = dir;
            }
            catch (Exception)
            {
                folder = null;
                UserRefusedStorage?.Invoke(this, EventArgs.Empty);
                return;
            }
            StartLoading();
        }

        // Adds the file's scores to those in memory.
        public bool StartLoading()
        {
            if (folder == null)
            {
                return false;
            }
            string path = Path.Combine(folder, FileName);
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] f = line.Split('\t');
                    scores.Add(new Highscore(new DateTime(long.Parse(f[0])), f[1], f[2], int.Parse(f[3]), int.Parse(f[4]), f[5]));
                }
                KillAnyDupes();
            }
            LoadComplete?.Invoke(this, EventArgs.Empty);
            HighscoresChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void StartSaving()
        {
            if (folder == null)
            {
                return;
            }
            File.WriteAllLines(Path.Combine(folder, FileName), scores.Select(s =>
                string.Join("\t", s.Date.Ticks, s.Gamertag, s.Gametype, s.Score, s.Data, s.Note)));
            SaveComplete?.Invoke(this, EventArgs.Empty);
        }

        public void AddHighscore(Highscore score, bool fromNetwork)
        {
            scores.Add(score);
            HighscoreEventArgs e = new HighscoreEventArgs();
            e.FromNetwork = fromNetwork;
            e.Score = score;
            e.RankInGametype = 1 + scores.Count(s => s.Gametype == score.Gametype && s.Score > score.Score);
            e.RankInGamertag = 1 + scores.Count(s => s.Gametype == score.Gametype && s.Gamertag == score.Gamertag && s.Score > score.Score);
            NewHighscoreFound?.Invoke(this, e);
            HighscoresChanged?.Invoke(this, EventArgs.Empty);
        }

        // Best first; null filters match all.
        public Highscore[] QueryHighscores(string gamertag, string gametype, string note, DateTime? since, int max)
        {
            return scores.Where(s => (gamertag == null || s.Gamertag == gamertag)
                    && (gametype == null || s.Gametype == gametype)
                    && (note == null || s.Note == note)
                    && (since == null || s.Date >= since))
                .OrderByDescending(s => s.Score).ThenBy(s => s.Date).Take(max).ToArray();
        }

        public void KillAnyDupes()
        {
            scores = scores.GroupBy(s => (s.Gamertag, s.Gametype, s.Score, s.Note)).Select(g => g.First()).ToList();
        }
    }

    public class Network
    {
        public static Network Instance { get; private set; }

        public event EventHandler SessionDisconnected { add { } remove { } }
        public event EventHandler TryingConnection { add { } remove { } }
        public event SessionEstablishedHandler SessionEstablished { add { } remove { } }
        public event GamerEventHandler GamerJoined { add { } remove { } }
        public event GamerEventHandler GamerLeft { add { } remove { } }

        public static Network Attach(Game game)
        {
            Instance = new Network();
            return Instance;
        }

        // No session can be found here: nothing is shared.
        public void ShareSomeHighscores()
        {
        }
    }

    public class Session
    {
        public Gamer Host { get; }
    }

    public class SessionEstablishedEventArgs : EventArgs
    {
        public Session Session { get; }
    }

    public class GamerEventArgs : EventArgs
    {
        public Gamer Gamer { get; }
    }
}
