/*
 * Each test places the player at set offsets east of the dealer spot and lets one frame run each
 * time. A dealer appears at 150 m but not at 210 m, and it stays until the player is past 275 m.
 * It restarts its idle scenario when its tasks are cleared. After being killed it returns only
 * once the player has gone 210 m away and come back.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using Xunit;

/// <summary>Jobs 1 and 2: the dealer spawn and its blip.</summary>
public class SpawnTests : World {
    [Fact]
    public void DealerAppearsIdlingWithBlipWhenPlayerComesNear() {
        Goto(DealerSpot + new Vector3(210f, 0f, 0f));
        Assert.Null(Dealer());

        Goto(DealerSpot + new Vector3(150f, 0f, 0f));
        Ped dealer = Dealer();
        Assert.NotNull(dealer);
        Assert.Equal(0f, dealer.Position.DistanceTo(DealerSpot), 3);
        // Position is compared to three decimal places and heading to two.
        Assert.Equal(321.87f, dealer.Heading, 2);
        Assert.Equal("WORLD_HUMAN_DRUG_DEALER_HARD", dealer.Scenario);
        Assert.Equal("Flash Dealer", dealer.Blip.Name);
        Assert.Equal(354, (int)dealer.Blip.Sprite);
        Assert.Equal(BlipColor.White, dealer.Blip.Color);
        Assert.Equal(0.8f, dealer.Blip.Scale);
        Assert.True(dealer.Blip.IsShortRange);
    }

    [Fact]
    public void EndedScenarioIsRestarted() {
        Goto(DealerSpot + new Vector3(50f, 0f, 0f));
        Ped dealer = Dealer();
        Function.Call(Hash.CLEAR_PED_TASKS, dealer.Handle);
        Host.Run(Host.FrameMs);
        Assert.Equal("WORLD_HUMAN_DRUG_DEALER_HARD", dealer.Scenario);
    }

    [Fact]
    public void DealerAndBlipAreRemovedOnlyPast275m() {
        Goto(DealerSpot + new Vector3(50f, 0f, 0f));
        Ped dealer = Dealer();
        Blip blip = dealer.Blip;

        Goto(DealerSpot + new Vector3(270f, 0f, 0f));
        Assert.True(dealer.Exists());

        Goto(DealerSpot + new Vector3(280f, 0f, 0f));
        Assert.False(dealer.Exists());
        Assert.False(blip.Exists());
    }

    [Fact]
    public void KilledDealerReturnsOnlyAfterPlayerLeaves200m() {
        Goto(DealerSpot + new Vector3(50f, 0f, 0f));
        Ped dealer = Dealer();
        dealer.Health = 0;
        Host.Run(1000);
        Assert.False(dealer.Blip.Exists());
        Goto(DealerSpot + new Vector3(5f, 0f, 0f));
        // Dealer() skips dead peds, so null here means no new dealer was spawned, even with the
        // player 5 m away.
        Assert.Null(Dealer());

        Goto(DealerSpot + new Vector3(210f, 0f, 0f));
        Goto(DealerSpot + new Vector3(50f, 0f, 0f));
        Assert.NotNull(Dealer());
    }
}
