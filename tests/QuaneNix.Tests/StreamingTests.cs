/*
 * Streams the engine's test tone from one or more encoder slots to the shared IcecastServer
 * fixture, then checks what a listener actually receives. The transports covered are Icecast MP3
 * and AAC, SSL, Shoutcast v1 and v2, a server that never answers, a wrong password, and a server
 * restart. StartEngine configures and starts the slots, and the helpers read from a mount and look
 * for two chained MP3 or ADTS frames. The BASS collection keeps these tests from running alongside
 * the other engine tests.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using QuaneNix.Audio;
using QuaneNix.Models;
using Xunit;
using static QuaneNix.Tests.IcecastServer;

namespace QuaneNix.Tests;

/// <summary>Encoder slots streaming the engine's test tone to a real Icecast 2 server, through the BASS stand-in.</summary>
[Collection("BASS")] // BASS_Free of a disposed engine frees every handle
public class StreamingTests : IClassFixture<IcecastServer>
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
    private readonly IcecastServer _server;

    public StreamingTests(IcecastServer server) => _server = server;

    private BroadcastEngine StartEngine(params Action<EncoderSlotConfig>[] slots)
    {
        // Each Action configures the slot with the same index, so two Actions enable slots 0 and
        // 1.
        var config = new AppConfig();
        config.Audio.CaptureMode = "TestTone";
        for (int i = 0; i < slots.Length; i++)
        {
            var slot = config.Encoders[i];
            slot.Enabled = true;
            slot.Host = "127.0.0.1";
            slot.Port = _server.Port;
            slot.Password = SourcePassword;
            slot.ServerType = "IcecastV2";
            slot.Codec = "MP3";
            slot.Bitrate = 128;
            // The per-test tweak runs after the defaults, so it can override any of them, such as
            // port, server type or codec.
            slots[i](slot);
        }
        var engine = new BroadcastEngine(config);
        engine.StartAllEnabledEncoders();
        return engine;
    }

    private static void WaitForState(EncoderSlotInstance slot, EncoderConnectionState state) =>
        WaitUntil(() => slot.State == state, Timeout, $"slot is {slot.State} ({slot.StatusMessage}), not {state}");

    private byte[] Listen(string mount, int bytes, out string contentType)
    {
        using var client = new HttpClient { Timeout = Timeout };
        // ResponseHeadersRead returns as soon as the headers arrive. A live stream never ends, so
        // waiting for the whole body would run into the timeout.
        using var response = client.Send(new HttpRequestMessage(HttpMethod.Get, _server.Url(mount)), HttpCompletionOption.ResponseHeadersRead);
        contentType = response.Content.Headers.ContentType?.MediaType ?? "";
        return ReadBytes(response.Content.ReadAsStream(), bytes);
    }

    private static byte[] ReadBytes(Stream stream, int count)
    {
        var data = new byte[count];
        // ReadExactly throws if the stream ends before the requested count, failing the test.
        stream.ReadExactly(data);
        return data;
    }

    // Two MPEG-1 Layer III frames in a row, the second where the first one's header says
    private static bool HasMp3Frames(byte[] data)
    {
        // The tables are indexed by the header's 4-bit bitrate field and 2-bit sample-rate field.
        // Index 0 (free format) and 15 are skipped, as is sample-rate index 3.
        int[] kbps = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
        int[] rates = { 44100, 48000, 32000 };
        for (int i = 0; i + 4 < data.Length; i++)
        {
            // 0xFF plus 0xFA, after masking out the protection bit, marks a frame sync for MPEG-1
            // Layer III.
            if (data[i] != 0xFF || (data[i + 1] & 0xFE) != 0xFA) continue;
            int bitrate = data[i + 2] >> 4, rate = (data[i + 2] >> 2) & 3;
            if (bitrate is 0 or 15 || rate == 3) continue;
            // Frame length is 144000 × kbps / rate plus the padding bit. For example, 128 kbps at
            // 44100 Hz gives 417 bytes, or 418 with padding.
            int length = 144000 * kbps[bitrate] / rates[rate] + ((data[i + 2] >> 1) & 1);
            // A single match could be a chance 0xFF in the audio, so the header found at the
            // computed length confirms it.
            if (i + length + 1 < data.Length && data[i + length] == 0xFF && (data[i + length + 1] & 0xFE) == 0xFA) return true;
        }
        return false;
    }

    // Two ADTS (AAC) frames in a row
    private static bool HasAdtsFrames(byte[] data)
    {
        for (int i = 0; i + 7 < data.Length; i++)
        {
            // The mask 0xF6 ignores the MPEG version and protection bits and keeps the sync and a
            // zero layer field.
            if (data[i] != 0xFF || (data[i + 1] & 0xF6) != 0xF0) continue;
            // The 13-bit frame length, including the header, is spread over bytes 3 to 5. Lengths
            // of 7 or less cannot hold a header and data, so they are rejected.
            int length = ((data[i + 3] & 3) << 11) | (data[i + 4] << 3) | (data[i + 5] >> 5);
            if (length > 7 && i + length + 1 < data.Length && data[i + length] == 0xFF && (data[i + length + 1] & 0xF6) == 0xF0) return true;
        }
        return false;
    }

    private string? TitleOf(string mount) =>
        _server.GetSource(mount) is { } source && source.TryGetProperty("title", out var title) ? title.GetString() : null;

    [Fact]
    public void IcecastMp3StreamsCountsListenersTakesTitlesAndDisconnects()
    {
        using var engine = StartEngine(s => s.Mountpoint = "/bravania-mp3");
        var slot = engine.Slots[0];
        WaitForState(slot, EncoderConnectionState.Connected);

        using var client = new HttpClient { Timeout = Timeout };
        using var response = client.Send(new HttpRequestMessage(HttpMethod.Get, _server.Url("/bravania-mp3")), HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal("audio/mpeg", response.Content.Headers.ContentType?.MediaType);
        using var listener = response.Content.ReadAsStream();
        Assert.True(HasMp3Frames(ReadBytes(listener, 16384)));

        // The server's listener count reaches the slot with a delay, hence the longer 30-second
        // wait.
        WaitUntil(() => slot.CurrentListeners == 1, TimeSpan.FromSeconds(30), "the listener was not counted");

        slot.SendCustomTitleNow("Canlı Yayın – Şarkı Adı");
        WaitUntil(() => TitleOf("/bravania-mp3") == "Canlı Yayın – Şarkı Adı", Timeout, "the title did not reach the server");
        Assert.Equal("Canlı Yayın – Şarkı Adı", slot.CurrentSongTitle);

        engine.StopAllEncoders();
        // StopAllEncoders must have set the slot to Disconnected and its listeners to 0 by the
        // time it returns, while the server drops the source later.
        Assert.Equal(EncoderConnectionState.Disconnected, slot.State);
        Assert.Equal(0, slot.CurrentListeners);
        WaitUntil(() => _server.GetSource("/bravania-mp3") == null, Timeout, "the source stayed on the server");
    }

    [Fact]
    public void IcecastAacCarriesAdtsFrames()
    {
        using var engine = StartEngine(s => { s.Mountpoint = "/bravania-aac"; s.Codec = "AAC+"; s.Bitrate = 64; });
        WaitForState(engine.Slots[0], EncoderConnectionState.Connected);

        var data = Listen("/bravania-aac", 8192, out string contentType);

        Assert.Equal("audio/aacp", contentType);
        Assert.True(HasAdtsFrames(data));
    }

    [Fact]
    public void IcecastOverSslStreamsAndTakesTitles()
    {
        using var engine = StartEngine(s => { s.Mountpoint = "/bravania-ssl"; s.Port = _server.SslPort; s.UseSsl = true; });
        var slot = engine.Slots[0];
        WaitForState(slot, EncoderConnectionState.Connected);

        Assert.True(HasMp3Frames(Listen("/bravania-ssl", 16384, out _)));

        slot.SendCustomTitleNow("Güvenli Yayın");
        WaitUntil(() => TitleOf("/bravania-ssl") == "Güvenli Yayın", Timeout, "the title did not reach the server over SSL");
    }

    [Fact]
    public void ShoutcastV1FollowsTheNowPlayingFile()
    {
        string nowPlaying = Path.GetTempFileName();
        try
        {
            File.WriteAllText(nowPlaying, "Sanatçı 1 - Şarkı 1");
            using var engine = StartEngine(s => { s.ServerType = "ShoutcastV1"; s.MetadataMode = "TxtFile"; s.MetadataTextFilePath = nowPlaying; });
            var slot = engine.Slots[0];
            WaitForState(slot, EncoderConnectionState.Connected);

            Assert.True(HasMp3Frames(Listen(ShoutcastMount, 16384, out _)));
            WaitUntil(() => TitleOf(ShoutcastMount) == "Sanatçı 1 - Şarkı 1", Timeout, "the file's title did not reach the server");

            File.WriteAllText(nowPlaying, "Sanatçı 2 - Şarkı 2\n");
            WaitUntil(() => TitleOf(ShoutcastMount) == "Sanatçı 2 - Şarkı 2", Timeout, "the changed file's title did not reach the server");
            Assert.Equal("Sanatçı 2 - Şarkı 2", slot.CurrentSongTitle);
        }
        finally
        {
            File.Delete(nowPlaying);
        }
    }

    [Fact]
    public void ShoutcastV1ServerThatNeverAnswersIsLeftWithItsConnectionClosed()
    {
        using var silentServer = new TcpListener(IPAddress.Loopback, 0);
        silentServer.Start();
        using var engine = StartEngine(s => { s.ServerType = "ShoutcastV1"; s.Port = ((IPEndPoint)silentServer.LocalEndpoint).Port; });
        // The listener accepts the connection but never writes a reply, so the slot must end in
        // Error.
        using var accepted = silentServer.AcceptTcpClient();
        WaitForState(engine.Slots[0], EncoderConnectionState.Error);

        accepted.ReceiveTimeout = 5000;
        var buffer = new byte[256];
        // The read loop ends only when the engine closes its side. If the connection stayed open,
        // the 5 s receive timeout would throw and fail the test.
        while (accepted.GetStream().Read(buffer) > 0) { } // the password line, then the end of the connection
    }

    [Fact]
    public void ShoutcastV2StreamsThroughTheSourcePort()
    {
        using var engine = StartEngine(s => { s.ServerType = "ShoutcastV2"; s.StreamId = 1; });
        WaitForState(engine.Slots[0], EncoderConnectionState.Connected);

        Assert.True(HasMp3Frames(Listen(ShoutcastMount, 16384, out _)));
    }

    [Fact]
    public void WrongPasswordEndsInErrorWithTheTurkishMessage()
    {
        using var engine = StartEngine(s => { s.Mountpoint = "/bravania-denied"; s.Password = "yanlis"; });
        var slot = engine.Slots[0];

        WaitForState(slot, EncoderConnectionState.Error);
        Assert.Contains(BassNative.GetTurkishErrorMessage(BassNative.BASS_ERROR_CAST_DENIED), slot.StatusMessage);
        // Seven seconds is long enough that a retry would have changed the state away from Error.
        Thread.Sleep(7000); // no reconnect attempts after a refused first connect
        Assert.Equal(EncoderConnectionState.Error, slot.State);
    }

    [Fact]
    public void LostConnectionReconnectsOnlyWithAutoReconnect()
    {
        using var engine = StartEngine(
            s => s.Mountpoint = "/bravania-auto",
            s => { s.Mountpoint = "/bravania-manual"; s.AutoReconnect = false; });
        var (auto, manual) = (engine.Slots[0], engine.Slots[1]);
        WaitForState(auto, EncoderConnectionState.Connected);
        WaitForState(manual, EncoderConnectionState.Connected);

        // Stopping the server drops both sources at once. Only the auto-reconnect slot goes to
        // Reconnecting, while the other goes to Error.
        _server.Stop();
        WaitForState(auto, EncoderConnectionState.Reconnecting);
        WaitForState(manual, EncoderConnectionState.Error);
        // The three-second gap makes the reconnecting slot fail at least one attempt before the
        // server returns.
        Thread.Sleep(3000);
        _server.Start();

        WaitUntil(() => auto.State == EncoderConnectionState.Connected, TimeSpan.FromSeconds(40), $"no reconnect: {auto.State} ({auto.StatusMessage})");
        WaitUntil(() => _server.GetSource("/bravania-auto") != null, Timeout, "the reconnected source is not on the server");
        // The manual slot must stay in Error even though the server is back.
        Assert.Equal(EncoderConnectionState.Error, manual.State);
    }
}
