using System;
using QuaneNix.Models;

namespace QuaneNix.Audio;

/// <summary>
/// Input gain, preamp and a 10-band peaking equalizer (biquads) applied in place to interleaved stereo float audio.
/// </summary>
public sealed class EqualizerDsp
{
    private const double BandQ = 1.41; // one octave per band

    // Immutable parameter set, swapped whole so the audio thread never sees a half-updated one
    private sealed class Parameters
    {
        public float Gain;
        public double[][] Bands = Array.Empty<double[]>(); // b0, b1, b2, a1, a2 and the band index
    }

    private volatile Parameters _params = new() { Gain = 1.0f };
    private readonly double[] _state = new double[EqualizerConfig.Frequencies.Length * 4]; // z1, z2 for L and R per band

    public EqualizerDsp(int sampleRate)
    {
        UpdateParameters(0.0, new EqualizerConfig(), sampleRate);
    }

    public void UpdateParameters(double inputGainDb, EqualizerConfig eq, int sampleRate)
    {
        double gainDb = inputGainDb;
        var bands = new System.Collections.Generic.List<double[]>();

        if (eq.Enabled)
        {
            gainDb += eq.PreampDb;
            for (int i = 0; i < EqualizerConfig.Frequencies.Length && i < eq.BandGainsDb.Length; i++)
            {
                double freq = EqualizerConfig.Frequencies[i];
                // A 0 dB band is a no-op and is skipped. Bands at or above Nyquist are skipped
                // too, e.g. at 32000 Hz anything from 16000 Hz upward.
                if (eq.BandGainsDb[i] == 0.0 || freq >= sampleRate / 2.0) continue;

                // Peaking EQ biquad (RBJ Audio EQ Cookbook)
                double a = Math.Pow(10.0, eq.BandGainsDb[i] / 40.0);
                // A is the amplitude for half the dB gain, e.g. +6 dB gives A ≈ 1.995.
                double w0 = 2.0 * Math.PI * freq / sampleRate;
                double alpha = Math.Sin(w0) / (2.0 * BandQ);
                double cos = Math.Cos(w0);
                double a0 = 1.0 + alpha / a;
                // Coefficients are divided by a0 so the filter runs with a0 = 1. The band index is
                // kept because skipped bands leave gaps in the list.
                bands.Add(new[]
                {
                    (1.0 + alpha * a) / a0, -2.0 * cos / a0, (1.0 - alpha * a) / a0,
                    -2.0 * cos / a0, (1.0 - alpha / a) / a0, i
                });
            }
        }

        // Linear gain from dB, e.g. -6 dB gives about 0.501.
        _params = new Parameters { Gain = (float)Math.Pow(10.0, gainDb / 20.0), Bands = bands.ToArray() };
    }

    public void ProcessStereoInterleaved(float[] buffer, int sampleCount, out float peakL, out float peakR)
    {
        // One snapshot per buffer, so a parameter swap takes effect only at the next buffer.
        var p = _params;
        peakL = 0f;
        peakR = 0f;

        // Works on L/R pairs, so a trailing odd sample is left untouched.
        for (int i = 0; i + 1 < sampleCount; i += 2)
        {
            double l = buffer[i] * p.Gain;
            double r = buffer[i + 1] * p.Gain;

            foreach (var c in p.Bands)
            {
                // Transposed direct form II. Filter state carries across calls and is not reset
                // when parameters change.
                int s = (int)c[5] * 4;
                double yl = c[0] * l + _state[s];
                _state[s] = c[1] * l - c[3] * yl + _state[s + 1];
                _state[s + 1] = c[2] * l - c[4] * yl;
                l = yl;

                double yr = c[0] * r + _state[s + 2];
                _state[s + 2] = c[1] * r - c[3] * yr + _state[s + 3];
                _state[s + 3] = c[2] * r - c[4] * yr;
                r = yr;
            }

            buffer[i] = (float)l;
            buffer[i + 1] = (float)r;

            // Peaks are measured after gain and EQ and may exceed 1.
            float absL = Math.Abs(buffer[i]);
            float absR = Math.Abs(buffer[i + 1]);
            if (absL > peakL) peakL = absL;
            if (absR > peakR) peakR = absR;
        }
    }
}
