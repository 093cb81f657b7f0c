// Stand-in for XNA's Microsoft.Xna.Framework.GamerServices (sign-in, profiles and the
// marketplace of a LIVE console service), with only the members the game calls.
// No LIVE here: nobody is online, nothing can be bought, the game stays a trial.
// Offline profiles signed in at start: BLAZINGBALLS_PROFILES, e.g. "One=Alice;Two=Bob".
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class GamerServicesComponent : GameComponent
    {
        // A new component (one per Game) starts the sign-in list afresh from the setting.
        public GamerServicesComponent(Game game)
            : base(game)
        {
            SignedInGamer.Reset(game);
        }
    }

    public class GamerProfile
    {
        public Texture2D GamerPicture { get; internal set; }
    }

    public abstract class Gamer
    {
        internal static Game game;
        GamerProfile profile;

        public static SignedInGamerCollection SignedInGamers { get; } = new SignedInGamerCollection();
        public string Gamertag { get; protected set; }
        public bool IsDisposed { get; internal set; }

        public GamerProfile GetProfile()
        {
            if (profile == null)
            {
                profile = new GamerProfile();
                profile.GamerPicture = new Texture2D(game.GraphicsDevice, 64, 64);
            }
            return profile;
        }
    }

    public class SignedInGamerCollection : List<SignedInGamer>
    {
        public SignedInGamer this[PlayerIndex index]
        {
            get { return Find(g => g.PlayerIndex == index); }
        }
    }

    public class GamerPrivileges
    {
        /// <summary>
        /// Fixed at false in this stub; in XNA these privileges come from the signed-in gamer's
        /// LIVE account.
        /// </summary>
        public bool AllowOnlineSessions { get { return false; } }
        public bool AllowPurchaseContent { get { return false; } }
        public bool AllowTradeContent { get; internal set; }
    }

    public class SignedInGamer : Gamer
    {
        public static event EventHandler<SignedInEventArgs> SignedIn;
        public static event EventHandler<SignedOutEventArgs> SignedOut;

        public PlayerIndex PlayerIndex { get; private set; }
        /// <summary>
        /// Always false in this stub, unlike XNA, where it is true for a gamer signed in to LIVE.
        /// </summary>
        public bool IsSignedInToLive { get { return false; } }
        public GamerPrivileges Privileges { get; } = new GamerPrivileges();

        // Also drops the previous game's event handlers: each game subscribes anew.
        internal static void Reset(Game newGame)
        {
            game = newGame;
            SignedIn = null;
            SignedOut = null;
            SignedInGamers.Clear();
            string setting = Environment.GetEnvironmentVariable("BLAZINGBALLS_PROFILES");
            if (string.IsNullOrEmpty(setting))
            {
                return;
            }
            foreach (string entry in setting.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = entry.Split('=');
                SignedInGamers.Add(new SignedInGamer
                {
                    PlayerIndex = Enum.Parse<PlayerIndex>(pair[0].Trim(), true),
                    Gamertag = pair[1].Trim()
                });
            }
        }

        // Test hooks.
        public static void SimulateSignIn(PlayerIndex index, string gamertag, bool allowTradeContent)
        {
            SimulateSignOut(index);
            SignedInGamer gamer = new SignedInGamer { PlayerIndex = index, Gamertag = gamertag };
            gamer.Privileges.AllowTradeContent = allowTradeContent;
            SignedInGamers.Add(gamer);
            SignedIn?.Invoke(null, new SignedInEventArgs(gamer));
        }

        public static void SimulateSignOut(PlayerIndex index)
        {
            SignedInGamer gamer = SignedInGamers[index];
            if (gamer == null)
            {
                return;
            }
            SignedInGamers.Remove(gamer);
            gamer.IsDisposed = true;
            SignedOut?.Invoke(null, new SignedOutEventArgs(gamer));
        }
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInEventArgs(SignedInGamer gamer)
        {
            Gamer = gamer;
        }

        public SignedInGamer Gamer { get; private set; }
    }

    public class SignedOutEventArgs : EventArgs
    {
        public SignedOutEventArgs(SignedInGamer gamer)
        {
            Gamer = gamer;
        }

        public SignedInGamer Gamer { get; private set; }
    }

    public static class Guide
    {
        // Only a test may turn the trial off; nothing else can buy the game here.
        public static bool SimulateTrialMode { get; set; } = true;
        public static bool IsTrialMode { get { return SimulateTrialMode; } }
        /// <summary>
        /// Always false in this stub, unlike XNA, where it is true while the Guide is on screen.
        /// </summary>
        public static bool IsVisible { get { return false; } }

        /// <summary>
        /// An empty body in this stub, unlike XNA, which opens the marketplace UI; ShowSignIn below
        /// likewise shows no sign-in panes.
        /// </summary>
        public static void ShowMarketplace(PlayerIndex player)
        {
        }

        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
        }
    }
}
