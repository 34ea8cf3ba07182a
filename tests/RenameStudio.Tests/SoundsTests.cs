/*
 * Tests the sound module: the embedded bank must hold each named sound, Render must scale, clamp
 * and silence-pad samples, and Configure must clamp the level, zeroing it when disabled.
 */
using System.Linq;
using RenameStudio;
using Xunit;

public class SoundsTests
{
    [Fact]
    public void TheEmbeddedBankHoldsEverySoundTheProgramPlays()
    {
        var bank = Sounds.ReadBank();
        foreach (string name in new[] { "back", "cancel", "check", "close", "collapse", "complete", "copy", "delete", "drag-start", "drop", "error", "expand", "open",
            "paste", "press", "receive", "reorder", "select", "send", "snap", "success", "toggle-off", "toggle-on", "uncheck", "undo", "volume-change" })
            Assert.True(bank.ContainsKey(name), name);
    }

    [Fact]
    public void RenderScalesClampsAndPadsWithSilence()
    {
        // Volume 36 gives 10000 × 1.8 × 0.36 = 6480, and each side gets 48 zero samples, which is
        // 2 ms at 24 kHz.
        short[] quiet = Sounds.Render(new Sounds.Clip { Samples = new short[] { 10000, -10000 }, Rate = 24000, Gain = 1.8 }, 36);
        Assert.Equal(2 + 48 * 2, quiet.Length);
        Assert.Equal(6480, quiet[48]);
        Assert.Equal(-6480, quiet[49]);
        Assert.True(quiet.Take(48).Concat(quiet.Skip(50)).All(s => s == 0));
        // At 44.1 kHz each side gets 88 zeros, and 30000 × 5 overflows 16 bits, so the samples
        // clamp to the short limits.
        short[] loud = Sounds.Render(new Sounds.Clip { Samples = new short[] { 30000, -30000 }, Rate = 44100, Gain = 5 }, 100);
        Assert.Equal(2 + 88 * 2, loud.Length);
        Assert.Equal(short.MaxValue, loud[88]);
        Assert.Equal(short.MinValue, loud[89]);
    }

    [Theory]
    [InlineData(true, 70, 70)]
    [InlineData(true, 150, 100)]
    [InlineData(true, -5, 0)]
    [InlineData(false, 70, 0)]
    public void ConfigureClampsTheLevelAndDisabledIsSilent(bool enabled, int percent, int level)
    {
        Sounds.Configure(enabled, percent);
        Assert.Equal(level, Sounds.Level);
    }
}
