/*
 * Each test sets the player's money or stored doses, walks to the dealer with World's helpers,
 * holds the buy control for one frame and then checks money, notices, the INI dose count and the
 * animation calls. The cases cover a normal sale, too little money, a full inventory, a model that
 * pays nothing, standing too far away and standing behind the dealer.
 */
using System.Linq;
using GTA;
using GTA.Native;
using Xunit;

/// <summary>Job 3: buying a dose from the dealer.</summary>
public class PurchaseTests : World {
    [Fact]
    public void BuyingTakes100AndAddsADose() {
        Game.Player.Money = 500;
        Ped dealer = GotoDealer();
        Assert.Equal("~INPUT_CELLPHONE_RIGHT~ Buy Flash $100", Host.HelpText);

        // Holding for one frame is enough to buy, and 500 minus the $100 price gives the 400
        // checked next.
        Hold(Buy, Host.FrameMs);
        Assert.Equal(400, Game.Player.Money);
        Assert.Contains("~g~Purchased Flash.~s~ Inventory: 1/3.", Notices());
        Assert.Equal(1, StoredDoses("player_zero"));
        Assert.True(Called(Hash.TASK_PLAY_ANIM, Player.Handle, "mp_common", "givetake1_a"));
        Assert.True(Called(Hash.TASK_PLAY_ANIM, dealer.Handle, "mp_common", "givetake1_b"));
        // No prop may be left in the world once the exchange is done.
        Assert.Empty(Host.Entities.OfType<Prop>());
    }

    [Fact]
    public void NoPromptBeyond2m() {
        Ped dealer = GotoDealer();
        Goto(dealer.Position + dealer.ForwardVector * 2.2f);
        Assert.Null(Host.HelpText);
    }

    [Fact]
    public void TooLittleMoneyChargesNothing() {
        Game.Player.Money = 99;
        GotoDealer();
        Hold(Buy, Host.FrameMs);
        // Equal on the whole feed means this is the only notice; $99 is one short of the price.
        Assert.Equal(new[] { "~r~You need $100 to buy Flash." }, Notices());
        Assert.Equal(99, Game.Player.Money);
        Assert.False(Called(Hash.TASK_PLAY_ANIM));
    }

    [Fact]
    public void FullInventoryBlocksTheExchange() {
        StoreDoses("player_zero", 3);
        Game.Player.Money = 500;
        GotoDealer();
        Assert.Equal("Flash inventory full", Host.HelpText);
        Hold(Buy, Host.FrameMs);
        Assert.Equal(500, Game.Player.Money);
        Assert.False(Called(Hash.TASK_PLAY_ANIM));
    }

    [Fact]
    public void AddonModelBuysFree() {
        Host.SetPlayerModel("mp_m_freemode_01");
        GotoDealer();
        Hold(Buy, Host.FrameMs);
        Assert.Equal(0, Game.Player.Money);
        Assert.Contains("~g~Purchased Flash.~s~ Inventory: 1/3.", Notices());
    }

    [Fact]
    public void PlayerBehindTheDealerStillCompletesTheExchange() {
        Game.Player.Money = 100;
        Ped dealer = GotoDealer();
        Goto(dealer.Position - dealer.ForwardVector * 0.5f);
        Hold(Buy, Host.FrameMs);
        Assert.Contains("~g~Purchased Flash.~s~ Inventory: 1/3.", Notices());
        // The player starts 0.5 m behind the dealer and the two must end at least 1 m apart, so
        // the exchange moves one of them.
        Assert.True(dealer.Position.DistanceTo(Player.Position) >= 1f);
    }
}
