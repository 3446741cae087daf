/*
 * Aiming at the dealer makes it flee and drops the buy prompt. Hitting it makes it fight the
 * player until it has landed two hits. A wanted level makes it fight a nearby cop, or flee when no
 * cop is close. Each case runs one frame after the trigger so the script can react.
 */
using GTA;
using GTA.Math;
using Xunit;

/// <summary>Job 6: how the dealer reacts to the player and the police.</summary>
public class ReactionTests : World {
    [Fact]
    public void AimedAtItFleesAndStopsSelling() {
        Ped dealer = GotoDealer();
        Host.AimTarget = dealer;
        Host.Run(Host.FrameMs);
        Assert.True(dealer.Fleeing);
        Assert.Null(Host.HelpText);
    }

    [Fact]
    public void HitItFightsThePlayerAndFleesAfterTwoHitsLand() {
        Ped dealer = GotoDealer();
        Host.Damage(dealer, Player, 10);
        Host.Run(Host.FrameMs);
        Assert.Equal(Player.Handle, dealer.CombatTarget);

        Host.Damage(Player, dealer, 20);
        Host.Run(Host.FrameMs);
        Assert.False(dealer.Fleeing);

        // It is the second landed hit, not the first, that turns the fight into flight.
        Host.Damage(Player, dealer, 20);
        Host.Run(Host.FrameMs);
        Assert.True(dealer.Fleeing);
    }

    [Fact]
    public void WantedWithACopNearbyItFightsTheCopThenFleesWhenNoLongerWanted() {
        Goto(DealerSpot + new Vector3(20f, 0f, 0f));
        Ped dealer = Dealer();
        Ped cop = Host.AddPed("s_m_y_cop_01", DealerSpot + new Vector3(50f, 0f, 0f), 6, Player);
        Game.Player.Wanted.WantedLevel = 2;
        Host.Run(Host.FrameMs);
        Assert.Equal(cop.Handle, dealer.CombatTarget);

        Game.Player.Wanted.WantedLevel = 0;
        Host.Run(Host.FrameMs);
        Assert.True(dealer.Fleeing);
    }

    [Fact]
    public void WantedWithNoCopItFlees() {
        Goto(DealerSpot + new Vector3(20f, 0f, 0f));
        Ped dealer = Dealer();
        // At 60 m from the dealer spot the cop no longer counts as nearby, unlike the cop at 50 m
        // in the test above.
        Host.AddPed("s_m_y_cop_01", DealerSpot + new Vector3(60f, 0f, 0f), 6, Player);
        Game.Player.Wanted.WantedLevel = 2;
        Host.Run(Host.FrameMs);
        Assert.True(dealer.Fleeing);
    }
}
