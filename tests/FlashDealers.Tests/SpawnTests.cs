using GTA;
using GTA.Math;
using Xunit;

public class SpawnTests : World {
    [Fact]
    public void DealerAppearsWithBlipWhenPlayerComesNear() {
        Goto(DealerSpot + new Vector3(150f, 0f, 0f));
        Ped dealer = Dealer();
        Assert.NotNull(dealer);
        Assert.Equal(0f, dealer.Position.DistanceTo(DealerSpot), 3);
        Assert.Equal("Flash Dealer", dealer.Blip.Name);
    }
}
