/*
 * Checks EqualizerDsp by feeding it one second of a stereo sine and measuring the output peaks.
 * The tests cover a boosted band, a disabled or flat equalizer, input gain with preamp, and bands
 * the sample rate cannot carry.
 */
using QuaneNix.Audio;
using QuaneNix.Models;
using Xunit;

namespace QuaneNix.Tests;

public class EqualizerDspTests
{
    private const int Rate = 44100;

    // Peaks of a stereo sine after the DSP, measured once the filters have settled
    private static (float L, float R) PeaksOfSine(EqualizerDsp dsp, double freq, float amplitude = 0.25f)
    {
        var buffer = new float[Rate * 2];
        for (int i = 0; i < Rate; i++)
        {
            buffer[i * 2] = buffer[i * 2 + 1] = amplitude * (float)Math.Sin(2 * Math.PI * freq * i / Rate);
        }
        dsp.ProcessStereoInterleaved(buffer, buffer.Length, out _, out _);
        // The first half still holds the filters' start-up transient. The settled second half is
        // copied to the front, and a fresh EqualizerDsp measures peaks over that half only. This
        // relies on a new instance passing audio unchanged, which the flat-equalizer test checks.
        Array.Copy(buffer, buffer.Length / 2, buffer, 0, buffer.Length / 2); // steady-state half
        var settled = new EqualizerDsp(Rate);
        settled.ProcessStereoInterleaved(buffer, buffer.Length / 2, out float l, out float r);
        return (l, r);
    }

    [Fact]
    public void RaisedBandMakesItsFrequencyLouder()
    {
        var eq = new EqualizerConfig();
        eq.BandGainsDb[5] = 12.0; // 1 kHz
        var dsp = new EqualizerDsp(Rate);
        dsp.UpdateParameters(0.0, eq, Rate);

        var (l, r) = PeaksOfSine(dsp, 1000);
        // A gain of +12 dB is a factor of 10^(12/20) ≈ 3.98, so a 0.25 peak should land near 1.0.
        Assert.InRange(l, 0.25f * 3.8f, 0.25f * 4.2f); // +12 dB
        Assert.InRange(r, 0.25f * 3.8f, 0.25f * 4.2f);

        var (farL, _) = PeaksOfSine(dsp, 62);
        // The 62 Hz run reuses the same instance, whose filter state was left by the 1 kHz run;
        // the settling in PeaksOfSine covers that.
        Assert.InRange(farL, 0.24f, 0.27f); // a band far away is hardly touched
    }

    [Fact]
    public void DisabledOrFlatEqualizerLeavesTheSignalUnchanged()
    {
        var off = new EqualizerConfig { Enabled = false, PreampDb = 6.0 };
        off.BandGainsDb[5] = 12.0;
        var dsp = new EqualizerDsp(Rate);
        dsp.UpdateParameters(0.0, off, Rate);
        Assert.InRange(PeaksOfSine(dsp, 1000).L, 0.249f, 0.251f);

        dsp.UpdateParameters(0.0, new EqualizerConfig(), Rate);
        Assert.InRange(PeaksOfSine(dsp, 1000).L, 0.249f, 0.251f);
    }

    [Fact]
    public void InputGainAndPreampScaleThePeaks()
    {
        var dsp = new EqualizerDsp(Rate);
        dsp.UpdateParameters(6.0206, new EqualizerConfig { Enabled = false }, Rate);
        // A gain of 6.0206 dB doubles the level, so 0.25 becomes 0.5. The preamp is ignored
        // because the equalizer is disabled.
        Assert.InRange(PeaksOfSine(dsp, 440).L, 0.495f, 0.505f);

        dsp.UpdateParameters(-6.0206, new EqualizerConfig { PreampDb = -6.0206 }, Rate);
        // Input gain and preamp add up to -12.04 dB, a factor of 0.25, so the peak is 0.25 × 0.25
        // = 0.0625.
        Assert.InRange(PeaksOfSine(dsp, 440).R, 0.0620f, 0.0630f);
    }

    [Fact]
    public void BandsAtOrAboveNyquistAreLeftOut()
    {
        var eq = new EqualizerConfig();
        eq.BandGainsDb[9] = 12.0; // 16 kHz, above Nyquist at 22.05 kHz
        var dsp = new EqualizerDsp(22050);
        // At 22050 Hz the limit is sampleRate / 2 = 11025, and 16000 is at or above it, so no band
        // is built. A gain of 1 then leaves every sample bit-for-bit equal.
        dsp.UpdateParameters(0.0, eq, 22050);

        var buffer = new float[4410];
        for (int i = 0; i < buffer.Length; i++) buffer[i] = 0.5f * (float)Math.Sin(i * 0.3);
        var original = (float[])buffer.Clone();
        dsp.ProcessStereoInterleaved(buffer, buffer.Length, out float peakL, out _);

        Assert.Equal(original, buffer);
        // `peakL` is the largest absolute value among the even (left) samples.
        Assert.Equal(original.Where((_, i) => i % 2 == 0).Max(Math.Abs), peakL);
    }
}
