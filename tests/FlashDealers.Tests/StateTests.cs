/*
 * Doses are kept in the INI under a separate section for each player model, and a stored count
 * above three is read as three. The reload key rebuilds the dealer and its blip. Host.Abort saves
 * the doses and removes everything the script made.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using Xunit;

/// <summary>Jobs 7, 8 and 9: doses kept per model, the reload key and the hook's unload.</summary>
public class StateTests : World {
    [Fact]
    public void EachModelKeepsItsOwnDoses() {
        StoreDoses("player_zero", 2);
        Host.Run(Host.FrameMs);
        // The INI is deleted after the first frame, so the player_zero count read next must have
        // been written back by the script on the model switch.
        File.Delete(IniPath);
        StoreDoses("player_one", 1);

        Host.SetPlayerModel("player_one");
        Host.Run(Host.FrameMs);
        Assert.Equal(2, StoredDoses("player_zero"));
        Hold(Use, 1600);
        Assert.Contains("~g~Flash taken.~s~ Rage active. 0 doses remaining.", Notices());

        Host.SetPlayerModel("player_zero");
        Host.Run(Host.FrameMs);
        Hold(Use, 1600);
        Assert.Contains("~g~Flash taken.~s~ Rage active. 1 dose remaining.", Notices());
    }

    [Fact]
    public void StoredCountIsClampedToThree() {
        StoreDoses("player_zero", 9);
        Hold(Use, 1600);
        // Nine stored doses act as three, so one use leaves two.
        Assert.Contains("~g~Flash taken.~s~ Rage active. 2 doses remaining.", Notices());
    }

    [Fact]
    public void ReloadKeyRebuildsTheDealers() {
        Goto(DealerSpot + new Vector3(20f, 0f, 0f));
        Ped dealer = Dealer();
        Blip blip = dealer.Blip;
        Host.KeyDown(Keys.Oemplus);
        Host.Run(Host.FrameMs);
        Assert.False(dealer.Exists());
        Assert.False(blip.Exists());
        Assert.Contains("~b~FlashDealers hardcoded assets refreshed.", Notices());
        Assert.NotNull(Dealer());
        Assert.Equal("Flash Dealer", Dealer().Blip.Name);
    }

    [Fact]
    public void UnloadSavesDosesAndClearsEverything() {
        StoreDoses("player_zero", 2);
        Goto(DealerSpot + new Vector3(20f, 0f, 0f));
        Hold(Use, 1600);
        Ped dealer = Dealer();
        Blip blip = dealer.Blip;
        // With the INI gone, the 1 read after Abort shows that the unload wrote the count left
        // after one use.
        File.Delete(IniPath);

        Host.Abort();
        Assert.Equal(1, StoredDoses("player_zero"));
        Assert.False(dealer.Exists());
        Assert.False(blip.Exists());
        Assert.Empty(Host.Entities.OfType<Prop>());
        Assert.False(Player.Invincible);
        Assert.True(Called(Hash.ANIMPOSTFX_STOP, "Rampage"));
    }
}
