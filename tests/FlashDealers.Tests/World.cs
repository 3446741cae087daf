using System;
using System.IO;
using System.Linq;
using GTA;
using GTA.Math;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A reset stand-in world with the script created as the hook creates it, run from the
/// test output folder, which holds scripts/.</summary>
public abstract class World : IDisposable {
    protected static readonly Vector3 DealerSpot = new Vector3(-200.8279f, -1571.921f, 35.2483f);
    protected const string IniPath = "scripts/FlashDealers.ini";
    protected FlashDealers Script;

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
        return GTA.World.GetAllPeds().SingleOrDefault(p => p.Model.Hash == hash);
    }

    protected static void Goto(Vector3 position) { Player.Position = position; Host.Run(Host.FrameMs); }

    protected static string[] Notices() { return Host.Feed.Select(n => n.Text).ToArray(); }
}
