/*
 * Runs a whole BroadcastEngine twice: once with its test tone, and once with loopback capture on a
 * machine that has no sound device. The class joins the BASS collection so these tests run one at
 * a time with the other engine tests, since freeing one engine's BASS frees every handle.
 */
using QuaneNix.Audio;
using QuaneNix.Models;
using Xunit;

namespace QuaneNix.Tests;

[Collection("BASS")] // BASS_Free of a disposed engine frees every handle
public class BroadcastEngineTests
{
    [Fact]
    public void TestToneMovesTheVuMetersAndEncoderVolumeZeroSilencesThem()
    {
        var config = new AppConfig();
        config.Audio.CaptureMode = "TestTone";
        config.Audio.EncoderVolumePercent = 0;
        using var engine = new BroadcastEngine(config);

        Assert.Equal("Test Sinyali Aktif (44.1 kHz Stereo)", engine.ActiveCaptureStatus);
        // At encoder volume 0, the meters must read exactly zero after half a second of tone.
        Thread.Sleep(500);
        Assert.Equal(0f, engine.VuLeft);
        Assert.Equal(0f, engine.VuRight);

        engine.SetEncoderVolume(100, true);
        // Raising the volume to 100 must lift both meters above 0.05 within five seconds.
        IcecastServer.WaitUntil(() => engine.VuLeft > 0.05f && engine.VuRight > 0.05f, TimeSpan.FromSeconds(5), "the VU meters stayed down");
    }

    [Fact]
    public void LoopbackWithoutASoundDeviceFallsBackAndKeepsRunning()
    {
        string folder = Directory.CreateTempSubdirectory("rtuk-engine-").FullName;
        try
        {
            var config = new AppConfig();
            config.Audio.CaptureMode = "Loopback";
            config.Rtuk = new RtukRecordConfig { Enabled = true, OutputFolder = folder };
            using var engine = new BroadcastEngine(config);

            // With no device, the engine reports a warning status instead of failing, and the
            // archive recorder must still be recording.
            Assert.StartsWith("Ses kartı uyarısı", engine.ActiveCaptureStatus);
            Assert.True(engine.RtukRecorder.IsRecording, engine.RtukRecorder.StatusText);

            // The heartbeat keeps feeding (silent) audio to the archive
            string path = engine.RtukRecorder.CurrentFilePath;
            Thread.Sleep(1500);
            long size = new FileInfo(path).Length;
            // The file size is taken after 1.5 s, and the file must grow beyond it within five
            // seconds.
            IcecastServer.WaitUntil(() => new FileInfo(path).Length > size, TimeSpan.FromSeconds(5), "the archive stopped growing");
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
