/*
 * These tests use the sound channel directly, without World, so neither the script nor Host is
 * involved.
 */
using Xunit;

/// <summary>Job 10: the NAudio sound channel, on a machine without Windows' audio.</summary>
public class SoundTests {
    [Fact]
    public void PlayReturnsFalseForEmptyOrMissingPathAndHereForARealFile() {
        using (var channel = new FlashDealersNAudioChannel()) {
            Assert.False(channel.Play("", 1000));
            Assert.False(channel.Play("scripts/FlashDealers/missing.mp3", 1000));
            // Even an existing file returns false, because this machine has nothing to play it on.
            Assert.False(channel.Play(System.AppDomain.CurrentDomain.BaseDirectory + "scripts/FlashDealers/rampage.mp3", 1500));
        }
    }

    [Fact]
    public void StopAndDisposeAreSafeTwiceOver() {
        var channel = new FlashDealersNAudioChannel();
        // The test passes if none of these calls throws, including Stop after Dispose.
        channel.Stop();
        channel.Stop();
        channel.Dispose();
        channel.Dispose();
        channel.Stop();
    }
}
