// Stand-in for the game's script hook API: the script base class, the game clock and the player.
using System;
using System.Windows.Forms;

namespace GTA {
    public abstract class Script {
        internal int NextTickTime;
        internal bool Running;

        protected Script() { Host.Scripts.Add(this); }

        public int Interval { get; set; }

        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event EventHandler Aborted;

        internal void RaiseTick() { Tick?.Invoke(this, EventArgs.Empty); }
        internal void RaiseKeyDown(KeyEventArgs e) { KeyDown?.Invoke(this, e); }
        internal void RaiseAborted() { Aborted?.Invoke(this, EventArgs.Empty); }

        /// <summary>Runs the world's frames for ms milliseconds, at least one frame.</summary>
        public static void Wait(int ms) {
            int end = Host.GameTime + ms;
            do Host.RunFrame(); while (Host.GameTime < end);
        }

        public static void Yield() { Host.RunFrame(); }
    }

    public static class Game {
        public static Player Player { get; } = new Player();
        public static int GameTime { get { return Host.GameTime; } }
    }

    public sealed class Player {
        public Ped Character { get { return Host.PlayerPed; } }
        public int Handle { get { return 0; } }
        public int Money { get; set; }
        public Wanted Wanted { get; } = new Wanted();
    }

    public sealed class Wanted {
        public int WantedLevel { get; set; }
    }
}
