/*
 * Converts interleaved stereo float audio to another sample rate and to mono or stereo. It keeps
 * the filter history and the fractional phase between calls, so consecutive blocks join without
 * gaps. Rate changes use a polyphase windowed-sinc filter: a table of 2048 phases by 24 taps,
 * built once per input/output rate pair and applied to per-channel history buffers. Equal rates
 * skip filtering and only copy or average the channels. ProcessToPcm16 runs the same path and then
 * quantizes to 16-bit with triangular dither.
 */
using System;

namespace QuaneNix.Audio;

public sealed class StudioResampler
{
    private const int Taps = 24;
    private const int HalfTaps = Taps / 2;
    private const int Phases = 2048;
    /// <summary>
    /// Position of the next output frame relative to the newest input frame, in input-sample units;
    /// carried over between calls.
    /// </summary>
    private double _phase = 0.0;

    private readonly float[] _histL = new float[Taps];
    private readonly float[] _histR = new float[Taps];

    private float[]? _polyTable;
    private int _lastInRate;
    private int _lastOutRate;

    public void Reset()
    {
        _phase = 0.0;
        Array.Clear(_histL, 0, Taps);
        Array.Clear(_histR, 0, Taps);
    }

    private void EnsureFilterBuilt(int inputSampleRate, int targetSampleRate)
    {
        // The table is rebuilt only when the rate pair changes, and equal rates never need one;
        // any change also resets history and phase.
        if (inputSampleRate == _lastInRate && targetSampleRate == _lastOutRate && (inputSampleRate == targetSampleRate || _polyTable != null))
        {
            return;
        }

        _lastInRate = inputSampleRate;
        _lastOutRate = targetSampleRate;
        Reset();

        if (inputSampleRate == targetSampleRate) return;

        // The cutoff is relative to the input rate and is narrowed by the rate ratio when
        // downsampling; for example, 48000 to 44100 gives 0.455 × 0.91875 ≈ 0.418.
        double cutoff = targetSampleRate < inputSampleRate
            ? (0.455 * ((double)targetSampleRate / inputSampleRate))
            : 0.455;

        var table = new float[Phases * Taps];
        Span<double> tempRow = stackalloc double[Taps];

        for (int p = 0; p < Phases; p++)
        {
            double fraction = p / (double)Phases;
            double sum = 0.0;

            for (int tap = 0; tap < Taps; tap++)
            {
                // Taps sit at offsets -11 to 12, shifted back by the phase fraction; for example,
                // row 1024 (fraction 0.5) puts tap 0 at -11.5.
                double x = tap - HalfTaps + 1 - fraction;
                // taper maps x onto 0..1 across the window; the four cosine terms form a
                // Blackman-Harris window, and points at or past its edges get zero.
                double taper = (x + HalfTaps) / Taps;
                double window = 0.0;

                if (taper > 0.0 && taper < 1.0)
                {
                    double theta = 2.0 * Math.PI * taper;
                    window = 0.35875 - 0.48829 * Math.Cos(theta) + 0.14128 * Math.Cos(2.0 * theta) - 0.01168 * Math.Cos(3.0 * theta);
                }

                double xPi = 2.0 * cutoff * x;
                double sinc = Math.Abs(xPi) < 1e-9 ? 1.0 : (Math.Sin(Math.PI * xPi) / (Math.PI * xPi));
                double value = (2.0 * cutoff) * sinc * window;

                tempRow[tap] = value;
                sum += value;
            }

            // Each row is scaled to sum to 1, so a constant input comes out at the same level in
            // every phase.
            double normalizationScale = sum > 1e-12 ? (1.0 / sum) : 1.0;
            int rowOffset = p * Taps;
            for (int tap = 0; tap < Taps; tap++)
            {
                table[rowOffset + tap] = (float)(tempRow[tap] * normalizationScale);
            }
        }

        _polyTable = table;
    }

    public int ProcessToFloat(float[] stereoIn, int inFrames, int inputSampleRate, int targetSampleRate, int targetChannels, ref float[] floatOut)
    {
        if (inFrames <= 0) return 0;
        EnsureFilterBuilt(inputSampleRate, targetSampleRate);

        if (inFrames <= 0 || inputSampleRate <= 0 || targetSampleRate <= 0 || stereoIn == null) return 0;

        if (inputSampleRate == targetSampleRate)
        {
            int total = inFrames * targetChannels;
            if (floatOut.Length < total + Phases)
            {
                floatOut = new float[total + Phases];
            }

            if (targetChannels == 2)
            {
                for (int i = 0; i < total; i++)
                {
                    float val = stereoIn[i];
                    floatOut[i] = float.IsFinite(val) ? val : 0f;
                }
            }
            else
            {
                // Mono output is the average of left and right; on both paths non-finite samples
                // become 0.
                for (int f = 0; f < inFrames; f++)
                {
                    float l = stereoIn[f * 2];
                    float r = stereoIn[f * 2 + 1];
                    if (!float.IsFinite(l)) l = 0f;
                    if (!float.IsFinite(r)) r = 0f;
                    floatOut[f] = 0.5f * (l + r);
                }
            }
            return total;
        }

        double ratio = (double)inputSampleRate / targetSampleRate;
        if (ratio <= 0.0 || !double.IsFinite(ratio)) return 0;

        // Example: 1000 frames from 44100 to 48000 (ratio 0.91875) estimate ceil(1088.4) + 16 =
        // 1105 frames. The write loop still grows the array by Phases if the carried phase pushes
        // past that.
        int estimatedTotal = ((int)Math.Ceiling(inFrames / ratio) + 16) * targetChannels;
        if (floatOut.Length < estimatedTotal)
        {
            floatOut = new float[estimatedTotal + Phases];
        }

        var activeTable = _polyTable!;
        int writeIndex = 0;

        for (int fIdx = 0; fIdx < inFrames; fIdx++)
        {
            // Each input frame shifts the 24-sample history left and appends the new sample at the
            // end.
            Array.Copy(_histL, 1, _histL, 0, Taps - 1);
            Array.Copy(_histR, 1, _histR, 0, Taps - 1);

            float lSample = stereoIn[fIdx * 2];
            float rSample = stereoIn[fIdx * 2 + 1];

            _histL[Taps - 1] = float.IsFinite(lSample) ? lSample : 0f;
            _histR[Taps - 1] = float.IsFinite(rSample) ? rSample : 0f;

            // Emits outputs until the phase reaches 1, advancing by ratio after each one. Example:
            // upsampling 44100 to 48000 from phase 0 emits at 0 and 0.91875, then carries 0.8375
            // into the next frame; when downsampling, a frame may emit nothing.
            while (_phase < 1.0)
            {
                // The fraction selects the lower neighbouring precomputed row; for example, 0.8375
                // selects row 1715.
                int phaseIdx = (int)(_phase * Phases);
                if (phaseIdx >= Phases) phaseIdx = Phases - 1;
                else if (phaseIdx < 0) phaseIdx = 0;

                int rowStart = phaseIdx * Taps;

                float accumL = 0f;
                float accumR = 0f;

                for (int tIdx = 0; tIdx < Taps; tIdx++)
                {
                    float coeff = activeTable[rowStart + tIdx];
                    accumL += _histL[tIdx] * coeff;
                    accumR += _histR[tIdx] * coeff;
                }

                if (writeIndex + targetChannels > floatOut.Length)
                {
                    Array.Resize(ref floatOut, floatOut.Length + Phases);
                }

                if (targetChannels == 2)
                {
                    floatOut[writeIndex++] = float.IsFinite(accumL) ? accumL : 0f;
                    floatOut[writeIndex++] = float.IsFinite(accumR) ? accumR : 0f;
                }
                else
                {
                    float summedMono = 0.5f * (accumL + accumR);
                    floatOut[writeIndex++] = float.IsFinite(summedMono) ? summedMono : 0f;
                }

                _phase += ratio;
            }
            _phase -= 1.0;
        }

        return writeIndex;
    }

    private uint _ditherState = 305419896u;
    private float[] _tempFloatBuffer = new float[16384];

    public int ProcessToPcm16(float[] stereoIn, int inFrames, int inputSampleRate, int targetSampleRate, int targetChannels, ref short[] pcmOut)
    {
        int count = ProcessToFloat(stereoIn, inFrames, inputSampleRate, targetSampleRate, targetChannels, ref _tempFloatBuffer);
        if (count <= 0) return 0;

        if (pcmOut.Length < count)
        {
            pcmOut = new short[count + Phases];
        }

        for (int i = 0; i < count; i++)
        {
            pcmOut[i] = FloatToPcm16WithDither(_tempFloatBuffer[i]);
        }

        return count;
    }

    private short FloatToPcm16WithDither(float sample)
    {
        // Near-silent samples return exact zero without dither, so silence stays silent.
        if (!float.IsFinite(sample) || MathF.Abs(sample) < 1e-6f) return 0;

        // Two linear congruential steps give two uniform values in [0,1); their difference is
        // triangular noise in (-1,1), up to one 16-bit step on each side.
        _ditherState = (_ditherState * 1664525u) + 1013904223u;
        float ditherA = (_ditherState & 0xFFFF) * (1.0f / 65536.0f);

        _ditherState = (_ditherState * 1664525u) + 1013904223u;
        float ditherB = (_ditherState & 0xFFFF) * (1.0f / 65536.0f);

        float tpdf = (ditherA - ditherB);
        float scaled = (sample * 32767.0f) + tpdf;

        if (!float.IsFinite(scaled)) return 0;
        // The value is clamped to the 16-bit range before rounding.
        if (scaled >= 32767.0f) return 32767;
        if (scaled <= -32768.0f) return -32768;

        return (short)MathF.Round(scaled);
    }
}
