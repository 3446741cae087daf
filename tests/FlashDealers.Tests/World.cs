/*
 * The constructor moves to the output folder, deletes the INI, resets Host and only then creates
 * the script, and Dispose aborts it. The helpers move the player and run a frame, hold a control
 * for a set time, read the notice feed and the call log, and read or append dose counts in INI
 * sections keyed by model hash.
 */
using System;
using System.IO;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A reset stand-in world with the script created as the hook creates it, run from the
/// test output folder, which holds scripts/.</summary>
public abstract class World : IDisposable {
    protected static readonly Vector3 DealerSpot = new Vector3(-200.8279f, -1571.921f, 35.2483f);
    protected const string IniPath = "scripts/FlashDealers.ini";
    protected const int Buy = 51, Use = 45;
    protected readonly FlashDealers Script;

    protected World() {
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        File.Delete(IniPath);
        Host.Reset();
        Script = new FlashDealers();
    }

    public void Dispose() { Host.Abort(); }

    protected static Ped Player { get { return Game.Player.Character; } }

    protected static Ped Dealer() {
        int hash = (int)StringHash.AtStringHash("ig_moodyman_02", 0u);
        // SingleOrDefault throws if two live dealers exist, so every lookup also checks that there
        // is at most one.
        return GTA.World.GetAllPeds().SingleOrDefault(p => p.Model.Hash == hash && !p.IsDead);
    }

    protected static void Goto(Vector3 position) { Player.Position = position; Host.Run(Host.FrameMs); }

    /// <summary>The player walks up to stand 1.5 m in front of the dealer.</summary>
    protected static Ped GotoDealer() {
        Goto(DealerSpot + new Vector3(20f, 0f, 0f));
        Ped dealer = Dealer();
        Goto(dealer.Position + dealer.ForwardVector * 1.5f);
        return dealer;
    }

    protected static void Hold(int control, int ms) { Host.Hold(control); Host.Run(ms); Host.Release(control); }

    protected static string[] Notices() { return Host.Feed.Select(n => n.Text).ToArray(); }

    protected static bool Called(Hash native, params object[] arguments) {
        // Only the first arguments.Length logged arguments are compared, so with no arguments any
        // call to the native matches.
        return Host.Log.Any(c => c.Native == native && arguments.SequenceEqual(c.Arguments.Take(arguments.Length)));
    }

    protected static string Section(string model) { return "Player_" + StringHash.AtStringHash(model, 0u).ToString("X8"); }

    protected static void StoreDoses(string model, int doses) {
        // This appends rather than replaces, so each call adds another section.
        File.AppendAllText(IniPath, "[" + Section(model) + "]\nFlashDoses=" + doses + "\n");
    }

    protected static int StoredDoses(string model) {
        // It returns -1 when the section or the key is missing.
        return ScriptSettings.Load(IniPath).GetValue(Section(model), "FlashDoses", -1);
    }
}
