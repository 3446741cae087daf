// Stand-in for the game's script hook: creates the script as the hook does, then reads a player's
// acts from standard input, applies each to the stand-in world and runs its frames, printing each
// notification the script posts and each help text when it changes.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GTA;
using GTA.Math;

internal static class Program {
    private static int _printedNotices;
    private static int _loggedCalls;
    private static string _lastHelp;

    private static void Main() {
        Host.Reset();
        // The hook finds and builds scripts from its scripts folder itself; here the one script is
        // built by hand, so its constructor runs before any frame.
        new FlashDealers();
        Console.WriteLine("FlashDealers loaded. Type a line: goto X Y Z, press N, hold N MS, key NAME, wait MS, money N,");
        Console.WriteLine("model NAME, wanted N, vehicle on|off, aim on|off, hit N, shot N, kill, die, cop, peds, log, quit.");
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit") {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            int mark = Host.Log.Count, time = Host.GameTime;
            if (!Act(words)) Console.WriteLine("? not understood: " + line.Trim());
            // log shows the calls of the last line that ran the game on.
            else if (Host.GameTime != time) _loggedCalls = mark;
        }
        Host.Abort();
        PrintNotices();
        Console.WriteLine("[{0,7} ms] unloaded", Host.GameTime);
    }

    private static bool Act(string[] w) {
        Ped player = Game.Player.Character;
        Ped nearest = GTA.World.GetAllPeds().Where(p => !p.IsPlayer && !p.IsDead)
            .OrderBy(p => p.Position.DistanceToSquared(player.Position)).FirstOrDefault();
        int n;
        float x, y, z;
        Keys key;
        switch (w[0] + "/" + w.Length) {
            case "goto/4" when Float(w[1], out x) && Float(w[2], out y) && Float(w[3], out z):
                player.Position = new Vector3(x, y, z); Frames(Host.FrameMs); return true;
            case "press/2" when Int(w[1], out n):
                Host.Hold(n); Frames(Host.FrameMs); Host.Release(n); Frames(Host.FrameMs); return true;
            case "hold/3" when Int(w[1], out n) && Int(w[2], out int ms):
                Host.Hold(n); Frames(ms); Host.Release(n); Frames(Host.FrameMs); return true;
            case "key/2" when Enum.TryParse(w[1], true, out key):
                Host.KeyDown(key); Frames(Host.FrameMs); return true;
            case "wait/2" when Int(w[1], out n): Frames(n); return true;
            case "money/2" when Int(w[1], out n): Game.Player.Money = n; Frames(Host.FrameMs); return true;
            case "model/2": Host.SetPlayerModel(w[1]); Frames(Host.FrameMs); return true;
            case "wanted/2" when Int(w[1], out n): Game.Player.Wanted.WantedLevel = n; Frames(Host.FrameMs); return true;
            case "vehicle/2" when OnOff(w[1]) != null: Host.SetPlayerInVehicle(OnOff(w[1]).Value); Frames(Host.FrameMs); return true;
            case "aim/2" when OnOff(w[1]) != null: Host.AimTarget = OnOff(w[1]).Value ? nearest : null; Frames(Host.FrameMs); return true;
            case "hit/2" when Int(w[1], out n) && nearest != null: Host.Damage(nearest, player, n); Frames(Host.FrameMs); return true;
            case "shot/2" when Int(w[1], out n) && nearest != null: Host.Damage(player, nearest, n); Frames(Host.FrameMs); return true;
            case "kill/1" when nearest != null: nearest.Health = 0; Frames(Host.FrameMs); return true;
            case "die/1": player.Health = 0; Frames(Host.FrameMs); return true;
            case "cop/1":
                Host.AddPed("s_m_y_cop_01", player.Position + new Vector3(10f, 0f, 0f), 6, player); Frames(Host.FrameMs); return true;
            case "peds/1":
                foreach (Ped p in GTA.World.GetAllPeds()) Console.WriteLine(Describe(p));
                return true;
            case "log/1":
                PrintLog(); return true;
            default: return false;
        }
    }

    /// <summary>Runs frames for ms, printing after each what the player would see.</summary>
    private static void Frames(int ms) {
        int end = Host.GameTime + ms;
        do {
            // Each frame here always advances game time by 10 ms, whereas in the game the time per
            // frame varies with the frame rate.
            Host.Run(Host.FrameMs);
            PrintNotices();
            if (Host.HelpText != null && Host.HelpText != _lastHelp)
                Console.WriteLine("[{0,7} ms] help: {1}", Host.GameTime, Plain(Host.HelpText));
            _lastHelp = Host.HelpText;
        } while (Host.GameTime < end);
    }

    private static void PrintNotices() {
        for (; _printedNotices < Host.Feed.Count; _printedNotices++)
            Console.WriteLine("[{0,7} ms] notice: {1}", Host.Feed[_printedNotices].Time, Plain(Host.Feed[_printedNotices].Text));
    }

    private static void PrintLog() {
        for (int i = _loggedCalls; i < Host.Log.Count; ) {
            NativeCall call = Host.Log[i];
            string text = call.Native + "(" + string.Join(", ", call.Arguments.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture))) + ")";
            int count = 1;
            while (i + count < Host.Log.Count && Same(Host.Log[i + count], call)) count++;
            Console.WriteLine("[{0,7} ms] {1}{2}", call.Time, text, count > 1 ? " x" + count : "");
            i += count;
        }
    }

    private static bool Same(NativeCall a, NativeCall b) {
        return a.Native == b.Native && a.Arguments.SequenceEqual(b.Arguments);
    }

    private static string Describe(Ped p) {
        string doing = string.Join(", ", new[] {
            p.Scenario != null ? "scenario " + p.Scenario : null,
            p.Fleeing ? "fleeing" : null,
            p.CombatTarget != 0 ? "in combat with " + p.CombatTarget : null,
            p.IsMissionEntity ? "mission entity" : null }.Where(s => s != null));
        return string.Format(CultureInfo.InvariantCulture, "{0,4} {1} at {2} health {3} armour {4}{5}{6}{7}",
            p.Handle, StringHash.NameOf(p.Model.Hash) ?? p.Model.Hash.ToString(), p.Position, p.Health, p.Armor,
            p.IsPlayer ? ", the player" : "", doing.Length > 0 ? ", " + doing : "",
            p.Blip != null && p.Blip.Exists() ? ", blip \"" + p.Blip.Name + "\"" : "");
    }

    /// <summary>The text without the game's colour codes such as ~g~.</summary>
    private static string Plain(string text) { return Regex.Replace(text, "~[a-z]~", ""); }

    private static bool Int(string s, out int value) { return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value); }

    private static bool Float(string s, out float value) { return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value); }

    private static bool? OnOff(string s) { return s == "on" ? true : s == "off" ? (bool?)false : null; }
}
