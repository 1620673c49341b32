/*
 * Wraps a device as a mode/id/name record that prints as its friendly name, and supplies endless
 * silent 48 kHz stereo float audio.
 */
using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace QuaneNix.Audio;

public record AudioDeviceItem(string Mode, string Id, string FriendlyName)
{
    public override string ToString() => FriendlyName;
}

internal sealed class SilentClockWaveProvider : IWaveProvider
{
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);
    /// <summary>
    /// Zeroes just the requested span and reports all of it read, so a consumer never reaches end
    /// of stream.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count) { Array.Clear(buffer, offset, count); return count; }
}
