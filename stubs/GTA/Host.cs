// Stand-in for the game and its script hook: the one small world the script runs on, in static
// state, and the host's side that resets it, runs its frames and lets a player act in it.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA.Math;
using GTA.Native;

namespace GTA {
    public sealed class NativeCall {
        public readonly int Time;
        public readonly Hash Native;
        public readonly object[] Arguments;
        internal NativeCall(int time, Hash native, object[] arguments) { Time = time; Native = native; Arguments = arguments; }
    }

    public sealed class Notification {
        public readonly int Time;
        public readonly string Text;
        internal Notification(int time, string text) { Time = time; Text = text; }
    }

    public static class Host {
        public const int FrameMs = 10;

        internal static readonly List<Script> Scripts = new List<Script>();
        internal static readonly List<Entity> Entities = new List<Entity>();
        internal static readonly HashSet<int> LoadedModels = new HashSet<int>();
        internal static readonly HashSet<string> AnimDictionaries = new HashSet<string>();
        internal static readonly HashSet<int> DisabledControls = new HashSet<int>();
        /// <summary>Each held control with the frame it was first held on.</summary>
        private static readonly Dictionary<int, int> HeldControls = new Dictionary<int, int>();
        internal static int LastHandle;
        internal static string PendingText;
        private static int _frame;

        public static int GameTime { get; private set; }
        public static Ped PlayerPed { get; private set; }
        /// <summary>The entity the player aims at, or null.</summary>
        public static Entity AimTarget { get; set; }
        /// <summary>The help text shown this frame, or null.</summary>
        public static string HelpText { get; internal set; }
        public static readonly List<NativeCall> Log = new List<NativeCall>();
        public static readonly List<Notification> Feed = new List<Notification>();

        /// <summary>A new world: no scripts, the player alone at the origin as player_zero with no money.</summary>
        public static void Reset() {
            Scripts.Clear(); Entities.Clear(); LoadedModels.Clear(); AnimDictionaries.Clear();
            DisabledControls.Clear(); HeldControls.Clear(); Log.Clear(); Feed.Clear();
            GameTime = 0; _frame = 0; HelpText = null; AimTarget = null;
            PlayerPed = new Ped(new Model((int)StringHash.AtStringHash("player_zero", 0u)), new Vector3(0f, 0f, 0f), 0f);
            Game.Player.Money = 0;
            Game.Player.Wanted.WantedLevel = 0;
        }

        /// <summary>Runs frames for ms milliseconds, at least one.</summary>
        public static void Run(int ms) { Script.Wait(ms); }

        /// <summary>One frame: time moves on, per-frame state is cleared, and every script not already
        /// inside its tick is ticked as its Interval allows.</summary>
        internal static void RunFrame() {
            _frame++;
            GameTime += FrameMs;
            DisabledControls.Clear();
            HelpText = null;
            foreach (Script script in Scripts.ToList()) {
                if (script.Running || GameTime < script.NextTickTime) continue;
                script.Running = true;
                try { script.RaiseTick(); } finally { script.Running = false; }
                script.NextTickTime = GameTime + script.Interval;
            }
        }

        public static void KeyDown(Keys key) {
            foreach (Script script in Scripts.ToList()) script.RaiseKeyDown(new KeyEventArgs(key));
        }

        /// <summary>The hook's unload: every script gets Aborted and is dropped.</summary>
        public static void Abort() {
            foreach (Script script in Scripts.ToList()) script.RaiseAborted();
            Scripts.Clear();
        }

        public static void SetPlayerModel(string name) { PlayerPed.Model = new Model((int)StringHash.AtStringHash(name, 0u)); }

        public static void SetPlayerInVehicle(bool inVehicle) { PlayerPed.InVehicle = inVehicle; }

        public static void Hold(int control) { if (!HeldControls.ContainsKey(control)) HeldControls[control] = _frame + 1; }

        public static void Release(int control) { HeldControls.Remove(control); }

        internal static bool IsHeld(int control) { return HeldControls.ContainsKey(control); }

        internal static bool IsJustPressed(int control) {
            int first;
            return HeldControls.TryGetValue(control, out first) && first == _frame;
        }

        /// <summary>The attacker hurts the target by amount, armour first; an invincible target takes none.</summary>
        public static void Damage(Entity target, Entity attacker, int amount) {
            if (target.Invincible) return;
            Ped ped = target as Ped;
            if (ped != null) {
                int onArmor = System.Math.Min(ped.Armor, amount);
                ped.Armor -= onArmor;
                amount -= onArmor;
            }
            target.Health = System.Math.Max(0, target.Health - amount);
            target.DamagedBy.Add(attacker.Handle);
        }

        /// <summary>A ped of the given type (a cop is 6), in combat with the target when one is given.</summary>
        public static Ped AddPed(string model, Vector3 position, int pedType, Ped combatTarget) {
            var ped = new Ped(new Model((int)StringHash.AtStringHash(model, 0u)), position, 0f) { PedType = pedType };
            if (combatTarget != null) ped.CombatTarget = combatTarget.Handle;
            return ped;
        }

        internal static Entity EntityOf(int handle) { return Entities.FirstOrDefault(e => e.Handle == handle); }
    }
}
