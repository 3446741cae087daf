/*
 * A 1.6 s hold of the use control takes one dose, a 1.4 s hold takes none, a long hold still takes
 * only one, and with no doses nothing happens. On foot the snort animation plays and an entity
 * attach call is made; in a vehicle neither happens.
 */
using GTA;
using GTA.Native;
using Xunit;

/// <summary>Job 4: taking a dose by holding control 45.</summary>
public class UseTests : World {
    private const string SnortDictionary = "amb@world_human_smoking_fat@male@male_a@enter";

    [Fact]
    public void HoldingForOneAndAHalfSecondsTakesADose() {
        StoreDoses("player_zero", 2);
        Host.Run(Host.FrameMs);
        Player.Health = 120;
        Hold(Use, 1600);
        // Health at 120 is raised to 200, and the notice then mentions the restored health.
        Assert.Contains("~g~Flash taken.~s~ Health restored and rage active. 1 dose remaining.", Notices());
        Assert.Equal(200, Player.Health);
        Assert.Equal(1, StoredDoses("player_zero"));
        Assert.True(Called(Hash.TASK_PLAY_ANIM, Player.Handle, SnortDictionary, "enter"));
        Assert.True(Called(Hash.ATTACH_ENTITY_TO_ENTITY));
    }

    [Fact]
    public void ShorterHoldTakesNone() {
        StoreDoses("player_zero", 2);
        Hold(Use, 1400);
        Host.Run(5000);
        Assert.Empty(Notices());
        Assert.Equal(2, StoredDoses("player_zero"));
    }

    [Fact]
    public void HoldingOnTakesOnlyOne() {
        StoreDoses("player_zero", 3);
        Hold(Use, 12000);
        Assert.Equal(2, StoredDoses("player_zero"));
    }

    [Fact]
    public void NoDosesNothingHappens() {
        Hold(Use, 3000);
        Assert.Empty(Notices());
        // With no doses the script does not even read the selected weapon.
        Assert.False(Called(Hash.GET_SELECTED_PED_WEAPON));
    }

    [Fact]
    public void InAVehicleNoSnortAnimation() {
        StoreDoses("player_zero", 1);
        Host.SetPlayerInVehicle(true);
        Hold(Use, 1600);
        Assert.Contains("~g~Flash taken.~s~ Rage active. 0 doses remaining.", Notices());
        Assert.False(Called(Hash.TASK_PLAY_ANIM));
        Assert.False(Called(Hash.ATTACH_ENTITY_TO_ENTITY));
    }
}
