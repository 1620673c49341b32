/*
 * Runs one live encoder for the broadcast. ConnectCore creates a BASS dummy decode stream with an
 * MP3 or AAC encoder. It then either hands the encoded bytes to a ShoutcastV1Streamer or lets BASS
 * cast them to a Shoutcast v2 server or to a mount-point server. The host pushes mixed audio
 * through FeedAudio, which resamples it to the slot's format and writes it to the encoder. The
 * host also calls TickMaintenance periodically to detect drops, run the reconnect countdown,
 * follow a title text file and poll listener counts. A generation counter and one lock guard the
 * native handles, so a connect that finishes after a Disconnect or a newer Connect throws away its
 * own handles.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using QuaneNix.Models;
using QuaneNix.Services;

namespace QuaneNix.Audio;

/// <summary>
/// TickMaintenance acts only on Connected and Reconnecting; Disconnected and Error stay as they are
/// until Connect is called again.
/// </summary>
public enum EncoderConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Error
}

/// <summary>
/// One of the four encoder slots: encodes the broadcast with BASS and casts it to its server, keeps the title and listener count, reconnects when the connection drops.
/// </summary>
public sealed class EncoderSlotInstance : IDisposable
{
    private const uint DecodeFloatStreamFlags = BassNative.BASS_STREAM_DECODE | BassNative.BASS_SAMPLE_FLOAT;
    private const int ReconnectDelaySeconds = 5;
    private const int ListenerQueryIntervalSeconds = 5;

    private readonly object _lock = new();
    private readonly StudioResampler _resampler = new();
    /// <summary>
    /// Both callbacks are kept in fields so the delegates handed to native BASS stay reachable for
    /// the slot's lifetime; a delegate created inline for each call could be collected while BASS
    /// still calls it.
    /// </summary>
    private readonly BassNative.EncodeProc _encodeProc;
    private readonly BassNative.EncodeNotifyProc _notifyProc;
    /// <summary>
    /// Scratch output for the resampler, passed by ref so ProcessToFloat can swap in a larger
    /// array; only touched under _lock.
    /// </summary>
    private float[] _floatBuffer = new float[16384];

    private uint _stream;
    private uint _encoder;
    private ShoutcastV1Streamer? _v1Streamer;
    private int _streamRate;
    private int _streamChannels;
    /// <summary>
    /// Bumped by every ConnectCore and Disconnect; an attempt compares its own value with it after
    /// the slow setup to learn whether it is still the newest request.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Set on other threads by the v1 streamer's Disconnected event and the BASS notify callback,
    /// read by TickMaintenance, and cleared at the start of each connect.
    /// </summary>
    private volatile bool _connectionLost;
    /// <summary>
    /// Counts TickMaintenance calls while in Reconnecting, not elapsed time; the next attempt
    /// starts when it reaches zero.
    /// </summary>
    private int _reconnectCountdown;
    private int _tickCount;
    /// <summary>
    /// Port returned by ListenerStatsFetcher and passed back on the next query; zero means unknown.
    /// </summary>
    private int _discoveredPort;
    /// <summary>
    /// A 0 or 1 flag swapped with Interlocked so that only one listener query runs at a time.
    /// </summary>
    private int _listenerQueryRunning;
    /// <summary>
    /// Last text sent from the title file; cleared on each successful connect so the file's current
    /// text is sent again after a reconnect.
    /// </summary>
    private string _lastFileTitle = "";

    public EncoderSlotConfig Config { get; private set; }
    public EncoderConnectionState State { get; private set; } = EncoderConnectionState.Disconnected;
    public string StatusMessage { get; private set; } = "Bağlı değil";
    public int CurrentListeners { get; private set; }
    public string CurrentSongTitle { get; private set; } = "";

    public event Action<EncoderSlotInstance>? StateChanged;

    public EncoderSlotInstance(EncoderSlotConfig config)
    {
        Config = config;
        _encodeProc = OnEncodedData;
        _notifyProc = OnEncodeNotify;
    }

    public void UpdateConfig(EncoderSlotConfig config)
    {
        // Any change of host (case-insensitive) or port drops the cached port. Server and codec
        // settings apply only on the next ConnectCore, while TickMaintenance reads the metadata
        // mode, file path and AutoReconnect from the new config right away.
        if (!string.Equals(Config.Host, config.Host, StringComparison.OrdinalIgnoreCase) || Config.Port != config.Port)
        {
            _discoveredPort = 0;
        }
        Config = config;
    }

    public void Connect() => ConnectCore(false);

    private void ConnectCore(bool isReconnect)
    {
        // The new generation is taken before the old handles are released, so an earlier attempt
        // that is still running will see a mismatch and discard what it built.
        int generation = Interlocked.Increment(ref _generation);
        ReleaseResources();
        _connectionLost = false;
        SetState(isReconnect ? EncoderConnectionState.Reconnecting : EncoderConnectionState.Connecting, "Sunucuya bağlanılıyor...");

        var cfg = Config;
        bool isAac = cfg.Codec == "AAC+";
        // Example: a configured bitrate of 0 becomes 32 and 384 becomes 320; any channel count
        // other than 1 encodes stereo.
        int bitrate = Math.Clamp(cfg.Bitrate, 32, 320);
        int channels = cfg.Channels == 1 ? 1 : 2;
        string options = $"-b {bitrate}";
        string host = cfg.Host.Trim();
        ShoutcastV1Streamer? streamer = null;
        uint encoder = 0;
        string? error = null;

        // The dummy stream produces no audio itself; it only gives the encoder its rate, channel
        // count and float format. Samples arrive later through BASS_Encode_Write in FeedAudio.
        uint stream = BassNative.BASS_StreamCreate((uint)cfg.SampleRate, (uint)channels, DecodeFloatStreamFlags, BassNative.STREAMPROC_DUMMY, IntPtr.Zero);
        if (stream != 0)
        {
            // Shoutcast v1: the encoder hands its bytes to the streamer, which speaks the protocol itself; otherwise BASS casts
            BassNative.EncodeProc? proc = cfg.ServerType == "ShoutcastV1" ? _encodeProc : null;
            encoder = isAac
                ? BassNative.BASS_Encode_AAC_Start(stream, options, 0, proc!, IntPtr.Zero)
                : BassNative.BASS_Encode_MP3_Start(stream, options, 0, proc!, IntPtr.Zero);
        }

        if (encoder == 0)
        {
            error = BassNative.GetTurkishErrorMessage(BassNative.BASS_ErrorGetCode());
        }
        else if (cfg.ServerType == "ShoutcastV1")
        {
            streamer = new ShoutcastV1Streamer(cfg, isAac);
            streamer.Disconnected += _ => _connectionLost = true;
            // Blocks this thread until the TCP handshake, including the port+1 fallback, succeeds
            // or fails.
            if (!streamer.ConnectAsync().GetAwaiter().GetResult())
            {
                error = "Shoutcast v1 sunucusu bağlantıyı kabul etmedi (IP, Port veya Şifre hatalı)";
            }
        }
        else
        {
            string server, pass;
            if (cfg.ServerType == "ShoutcastV2")
            {
                // Example: host "a", port 8000 and stream id 0 give "a:8000,1". "user:password" is
                // sent only when a username is set.
                server = $"{host}:{cfg.Port},{Math.Max(1, cfg.StreamId)}";
                pass = string.IsNullOrWhiteSpace(cfg.Username) ? cfg.Password : $"{cfg.Username.Trim()}:{cfg.Password}";
            }
            else
            {
                // Example: mount "radio" on port 8000 gives "host:8000/radio"; an empty mount
                // becomes /live, and the user defaults to "source".
                string mount = string.IsNullOrWhiteSpace(cfg.Mountpoint) ? "/live" : cfg.Mountpoint.Trim();
                server = $"{host}:{cfg.Port}{(mount.StartsWith('/') ? "" : "/")}{mount}";
                pass = $"{(string.IsNullOrWhiteSpace(cfg.Username) ? "source" : cfg.Username.Trim())}:{cfg.Password}";
            }

            uint flags = (cfg.UseSsl ? BassNative.BASS_ENCODE_CAST_SSL : 0) | (cfg.IsPublic ? BassNative.BASS_ENCODE_CAST_PUBLIC : 0);
            if (!BassNative.CastInit(encoder, server, pass, isAac ? BassNative.MIME_AAC : BassNative.MIME_MP3,
                    cfg.StationName, cfg.StationUrl, cfg.StationGenre, cfg.StationDescription, "", (uint)bitrate, flags))
            {
                error = BassNative.GetTurkishErrorMessage(BassNative.BASS_ErrorGetCode());
            }
            else
            {
                // Registered only for BASS casts, so that OnEncodeNotify can flag a dropped cast
                // or a failed encoder.
                BassNative.BASS_Encode_SetNotify(encoder, _notifyProc, IntPtr.Zero);
            }
        }

        lock (_lock)
        {
            // Example: Connect (generation 1) is still in the v1 handshake when Disconnect raises
            // the generation to 2; this attempt then frees its own handles and leaves the
            // Disconnected state untouched.
            if (generation != _generation || error != null)
            {
                // Failed, or disconnected / connected again meanwhile: this attempt is dropped
                FreeResources(encoder, stream, streamer);
                if (generation == _generation)
                {
                    // A failed reconnect stays in Reconnecting with a fresh countdown, so retries
                    // keep coming; a failed first connect goes to Error, where TickMaintenance
                    // ignores the countdown.
                    SetState(isReconnect ? EncoderConnectionState.Reconnecting : EncoderConnectionState.Error, "Hata: " + error);
                    _reconnectCountdown = ReconnectDelaySeconds;
                }
                return;
            }

            _stream = stream;
            _encoder = encoder;
            _v1Streamer = streamer;
            _streamRate = cfg.SampleRate;
            _streamChannels = channels;
            // Without this, filter history and phase from the previous connection would leak into
            // the new stream.
            _resampler.Reset();
            _lastFileTitle = "";
            _tickCount = 0;
            // Set under the lock, so a Disconnect that comes meanwhile sets its state after this one
            SetState(EncoderConnectionState.Connected, $"Yayında: {host}:{cfg.Port} ({cfg.Codec} {bitrate} kbps)");
        }

        // In TxtFile mode the title comes from the file on the next tick, because _lastFileTitle
        // was just cleared.
        if (cfg.MetadataMode != "TxtFile")
        {
            SendTitle(cfg.MetadataDefaultTitle);
        }
    }

    public void Disconnect()
    {
        Interlocked.Increment(ref _generation);
        ReleaseResources();
        SetState(EncoderConnectionState.Disconnected, "Bağlantı kesildi");
    }

    public unsafe void FeedAudio(float[] stereo, int frames, int sampleRate)
    {
        lock (_lock)
        {
            // The lock keeps ReleaseResources from stopping the encoder in the middle of a write;
            // with no encoder, the audio is silently dropped.
            if (_encoder == 0 || frames <= 0) return;

            // Input is interleaved stereo at the caller's rate and is converted to the format the
            // encoder was opened with. Example: 1024 frames at 48000 Hz into a 44100 Hz stereo
            // stream give about 941 frames, which is 1882 floats or 7528 bytes.
            int sampleCount = _resampler.ProcessToFloat(stereo, frames, sampleRate, _streamRate, _streamChannels, ref _floatBuffer);
            if (sampleCount > 0)
            {
                fixed (float* samples = _floatBuffer)
                {
                    BassNative.BASS_Encode_Write(_encoder, (nint)samples, (uint)(sampleCount * sizeof(float)));
                }
            }
        }
    }

    public void TickMaintenance()
    {
        if (State == EncoderConnectionState.Reconnecting)
        {
            // Example: after a drop the countdown is 5, so the fifth call starts ConnectCore(true)
            // on the thread pool. The state stays Reconnecting while that attempt runs, so the
            // counter goes negative and no second attempt starts until a failure resets it.
            if (Interlocked.Decrement(ref _reconnectCountdown) == 0)
            {
                Task.Run(() => ConnectCore(true));
            }
            return;
        }

        if (State != EncoderConnectionState.Connected) return;

        // The callback flag is combined with a direct check: the v1 streamer's IsConnected, or,
        // for BASS casts, whether the encoder has stopped.
        bool lost = _connectionLost;
        lock (_lock)
        {
            if (_encoder == 0) return;
            lost |= _v1Streamer == null ? BassNative.BASS_Encode_IsActive(_encoder) == BassNative.BASS_ACTIVE_STOPPED : !_v1Streamer.IsConnected;
        }

        if (lost)
        {
            ReleaseResources();
            if (Config.AutoReconnect)
            {
                _reconnectCountdown = ReconnectDelaySeconds;
                SetState(EncoderConnectionState.Reconnecting, $"Bağlantı koptu, {ReconnectDelaySeconds} sn sonra yeniden bağlanılacak...");
            }
            else
            {
                SetState(EncoderConnectionState.Error, "Hata: Sunucu bağlantısı koptu");
            }
            return;
        }

        if (Config.MetadataMode == "TxtFile")
        {
            try
            {
                string path = Config.MetadataTextFilePath;
                string text = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
                // Empty or unchanged text sends nothing; read errors are ignored and the file is
                // read again on the next tick.
                if (text.Length > 0 && text != _lastFileTitle)
                {
                    _lastFileTitle = text;
                    SendTitle(text);
                }
            }
            catch { /* dosya otomasyon programı tarafından yazılıyor olabilir */ }
        }

        // Example: the counter restarts on connect, so queries run on ticks 5, 10 and 15; a tick
        // that finds a query still running skips its turn.
        if (++_tickCount % ListenerQueryIntervalSeconds == 0 && Interlocked.Exchange(ref _listenerQueryRunning, 1) == 0)
        {
            _ = QueryListenersAsync();
        }
    }

    public void SendCustomTitleNow(string title)
    {
        // While not connected the title is only stored as the default, which ConnectCore sends
        // after the next connect unless TxtFile mode is on.
        if (State != EncoderConnectionState.Connected)
        {
            Config.MetadataDefaultTitle = title;
            return;
        }
        SendTitle(title);
    }

    private void SendTitle(string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return;

        ShoutcastV1Streamer? streamer;
        uint encoder;
        // Handles are copied under the lock, but the network call runs outside it, so a slow
        // server cannot block FeedAudio.
        lock (_lock)
        {
            streamer = _v1Streamer;
            encoder = _encoder;
        }

        // Neither path is awaited; CurrentSongTitle changes when a send was started, not when the
        // server confirms it.
        if (streamer != null) _ = streamer.UpdateSongTitleAsync(title);
        else if (encoder != 0) Task.Run(() => BassNative.CastSetTitle(encoder, title));
        else return;

        CurrentSongTitle = title;
    }

    private async Task QueryListenersAsync()
    {
        try
        {
            // A count is taken only while still Connected, so a late answer after a drop cannot
            // restore a stale number; failures keep the last count.
            var (listeners, port) = await ListenerStatsFetcher.QueryListenersAsync(Config, _discoveredPort);
            _discoveredPort = port;
            if (listeners.HasValue && State == EncoderConnectionState.Connected)
            {
                CurrentListeners = listeners.Value;
            }
        }
        catch { }
        finally
        {
            Interlocked.Exchange(ref _listenerQueryRunning, 0);
        }
    }

    /// <summary>
    /// Copies the native bytes into a managed array before queuing them, since the streamer sends
    /// them later on its own task.
    /// </summary>
    private void OnEncodedData(uint handle, uint channel, IntPtr buffer, uint length, IntPtr user)
    {
        // Called by BASS inside Encode_Write / Encode_Stop, both under _lock
        var streamer = _v1Streamer;
        if (streamer == null || length == 0) return;
        var data = new byte[length];
        Marshal.Copy(buffer, data, 0, (int)length);
        streamer.EnqueueAudio(data);
    }

    private void OnEncodeNotify(uint handle, uint status, IntPtr user)
    {
        // Only notices for the current encoder count, so a late notice from a released encoder is
        // ignored.
        if (handle == _encoder && (status == BassNative.BASS_ENCODE_NOTIFY_CAST || status == BassNative.BASS_ENCODE_NOTIFY_ENCODER))
        {
            _connectionLost = true;
        }
    }

    private void ReleaseResources()
    {
        lock (_lock)
        {
            // Fields are zeroed before the handles are freed, all under the lock, so FeedAudio and
            // TickMaintenance see either live handles or zero.
            var (encoder, stream, streamer) = (_encoder, _stream, _v1Streamer);
            _encoder = 0;
            _stream = 0;
            _v1Streamer = null;
            FreeResources(encoder, stream, streamer);
        }
        CurrentListeners = 0;
    }

    private static void FreeResources(uint encoder, uint stream, ShoutcastV1Streamer? streamer)
    {
        if (encoder != 0) BassNative.BASS_Encode_Stop(encoder);
        if (stream != 0) BassNative.BASS_StreamFree(stream);
        streamer?.Dispose();
    }

    private void SetState(EncoderConnectionState state, string message)
    {
        // StatusMessage is always replaced, but StateChanged fires only on a real change; for
        // example, a second failed reconnect updates the text without raising the event.
        bool changed = State != state;
        State = state;
        StatusMessage = message;
        if (changed)
        {
            StateChanged?.Invoke(this);
        }
    }

    public void Dispose() => Disconnect();
}
