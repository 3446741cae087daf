/*
 * StartRage stores one dose, adds a bystander 3 m away and holds the use control long enough to
 * take the dose, then returns the game time of the resulting notice. The tests check the screen
 * effects, invincibility, how hits between player and bystander are scaled, the 26.5 s timeout,
 * the end on death and the sound attempt.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using Xunit;

/// <summary>Job 5: the rage that a dose starts.</summary>
public class RageTests : World {
    private Ped _bystander;

    private int StartRage() {
        StoreDoses("player_zero", 1);
        _bystander = Host.AddPed("a_m_y_hipster_01", new Vector3(3f, 0f, 0f), 4, null);
        Hold(Use, 1600);
        Assert.Contains("~g~Flash taken.~s~ Rage active. 0 doses remaining.", Notices());
        // The last feed entry is the "Flash taken" notice, so its time marks when rage began.
        return Host.Feed[Host.Feed.Count - 1].Time;
    }

    [Fact]
    public void RageMakesThePlayerInvincibleAndMultipliesHitsByEight() {
        int start = StartRage();
        Assert.True(Called(Hash.ANIMPOSTFX_PLAY, "Rampage"));
        Assert.True(Called(Hash.SET_TIMECYCLE_MODIFIER, "REDMIST_blend"));
        Host.Run(Host.FrameMs);
        Assert.True(Player.Invincible);

        Host.Damage(_bystander, Player, 10);
        Host.Run(Host.FrameMs);
        // A 10-point hit must take 80 points, eight times the hit; an unscaled hit leaves 190, as
        // the newcomer test shows.
        Assert.Equal(120, _bystander.Health);

        Host.Damage(Player, _bystander, 50);
        Assert.Equal(200, Player.Health);

        Host.Run(300);
        Notification sound = Host.Feed[Host.Feed.Count - 1];
        Assert.Equal("~r~Rampage sound error:~s~ NAudio could not play rampage.mp3", sound.Text);
        // The sound is tried about 300 ms after rage starts, and one frame of slack is allowed;
        // here it fails with this notice.
        Assert.InRange(sound.Time, start + 300, start + 300 + Host.FrameMs);
    }

    [Fact]
    public void PedFirstSeenThisTickOnlyGetsItsBaseline() {
        StartRage();
        Ped newcomer = Host.AddPed("a_m_y_hipster_01", new Vector3(4f, 0f, 0f), 4, null);
        Host.Damage(newcomer, Player, 10);
        Host.Run(100);
        // A ped seen for the first time in the same tick as its hit takes only the plain 10
        // points.
        Assert.Equal(190, newcomer.Health);
    }

    [Fact]
    public void RageEndsAfter26AndAHalfSeconds() {
        int start = StartRage();
        // This runs to one frame short of start + 26500, when rage must still hold; the next frame
        // crosses that point.
        Host.Run(start + 26500 - Host.GameTime - Host.FrameMs);
        Assert.True(Player.Invincible);
        Host.Run(Host.FrameMs);
        Assert.False(Player.Invincible);
        Assert.True(Called(Hash.ANIMPOSTFX_STOP, "Rampage"));
        Assert.True(Called(Hash.CLEAR_TIMECYCLE_MODIFIER));

        Host.Damage(_bystander, Player, 10);
        Host.Run(Host.FrameMs);
        Assert.Equal(190, _bystander.Health);
    }

    [Fact]
    public void DeathEndsRageAtOnce() {
        StartRage();
        Player.Health = 0;
        Host.Run(Host.FrameMs);
        Assert.False(Player.Invincible);
        Assert.True(Called(Hash.ANIMPOSTFX_STOP, "Rampage"));
    }
}
