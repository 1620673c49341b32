/*
 * Captures system output (loopback), a microphone/line input, or a generated test signal, and
 * turns it into interleaved stereo float audio. The audio passes through the equalizer DSP and
 * then goes to the four encoder slots and the RTÜK recorder. WASAPI capture callbacks and a 25 ms
 * heartbeat timer both call ProcessAndDispatchAudio, which serializes them under one lock. The
 * heartbeat also synthesizes the test tone, feeds silence when capture stalls, and estimates how
 * far the PC master volume has attenuated loopback audio. A 1 s maintenance timer drives the slot
 * upkeep and the recorder schedule.
 */
using System.Collections.Concurrent;
using System.Text;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using QuaneNix.Models;
using Timer = System.Threading.Timer;

namespace QuaneNix.Audio;

public sealed class BroadcastEngine : IDisposable
{
    /// <summary>
    /// Serializes StartAudioCapture, and the capture stop in Dispose, so two device switches never
    /// interleave their teardown and setup.
    /// </summary>
    private readonly object _captureLock = new();
    /// <summary>
    /// Held for every DSP pass and dispatch so capture-thread and heartbeat-thread buffers never
    /// run through the filters or reach the encoders at the same time.
    /// </summary>
    private readonly object _processLock = new();
    /// <summary>
    /// Built at 44100 Hz here, but every capture start calls UpdateParameters again with the real
    /// device rate.
    /// </summary>
    private readonly EqualizerDsp _dsp = new(44100);
    /// <summary>
    /// Always holds exactly four slots, filled in constructor order, so slot number N (1-based)
    /// lives at index N-1.
    /// </summary>
    private readonly List<EncoderSlotInstance> _slots = new();
    private readonly RtukRecorderService _rtukRecorder;
    private readonly Timer _maintenanceTimer;
    private readonly Timer _silenceHeartbeatTimer;

    private AppConfig _config;
    private IWaveIn? _waveCapture;
    private WasapiOut? _silentClockKeeper;
    private MMDevice? _activeLoopbackDevice;
    private MMDevice? _activeInputDevice;
    private WaveFormat? _captureFormat;

    /// <summary>
    /// Scratch buffer used only by the capture callback; 32768 floats hold 16384 stereo frames, and
    /// it grows when a callback delivers more.
    /// </summary>
    private float[] _workStereoBuffer = new float[32768];
    /// <summary>
    /// Written by the capture callback and read by the heartbeat through Interlocked, so the 64-bit
    /// value is never torn between threads.
    /// </summary>
    private long _lastAudioCallbackTick = Environment.TickCount64;

    // Test tonu & ritim üretici state değişkenleri
    private double _testTonePhase1;
    /// <summary>
    /// Phases and elapsed time persist across heartbeat ticks so the generated waveform stays
    /// continuous from one 25 ms block to the next.
    /// </summary>
    private double _testTonePhase2;
    private double _testToneTime;

    // Endpoint master seviyesini ölçerek yeniden oluşturma ihtiyacı (exception) duymadan dinamik olarak çalışmasını sağlar
    private volatile float _recentLoopbackPeak;
    /// <summary>
    /// Counts heartbeat ticks so the costly per-session scan runs only on every fourth one.
    /// </summary>
    private int _sessionCheckCounter;

    /// <summary>
    /// VU and peak-hold values are written inside the process lock and read without it through the
    /// public getters.
    /// </summary>
    private float _vuLeft;
    private float _vuRight;
    private float _peakHoldLeft;
    private float _peakHoldRight;

    public float VuLeft => _vuLeft;
    public float VuRight => _vuRight;
    public float PeakHoldLeft => _peakHoldLeft;
    public float PeakHoldRight => _peakHoldRight;

    public event Action? EngineStateChanged;

    public IReadOnlyList<EncoderSlotInstance> Slots => _slots;
    public RtukRecorderService RtukRecorder => _rtukRecorder;
    public EqualizerDsp Dsp => _dsp;

    /// <summary>
    /// Human-readable status shown to the user; each branch of StartAudioCapture overwrites it,
    /// including the failure paths.
    /// </summary>
    public string ActiveCaptureStatus { get; private set; } = "Ses kartı hazırlanıyor...";

    //  Dinamik PC Ses Seviyesi Elde Etme, Ölçüm, Sarmal Telafi (Loudness Compensation) ve Yumuşatma
    private volatile float _currentPcMasterVolume = 1.0f;
    private volatile float _measuredPcAttenuation = 1.0f;
    /// <summary>
    /// Carries the ramped gain from one capture callback to the next so volume changes glide
    /// instead of jumping at buffer edges.
    /// </summary>
    private float _smoothedGain = 1.0f;

    /// <summary>
    /// Setup order matters: the config is validated, BASS and its network/encode timeouts are
    /// configured, and slots and recorder are built before capture starts. The timers are created
    /// last, so their first ticks find every field in place.
    /// </summary>
    public BroadcastEngine(AppConfig config)
    {
        _config = config;
        _config.EnsureValid();

        BassNative.BASS_Init(0, 48000, 0, IntPtr.Zero, IntPtr.Zero);
        BassNative.BASS_SetConfig(BassNative.BASS_CONFIG_NET_TIMEOUT, 12000);
        BassNative.BASS_SetConfig(BassNative.BASS_CONFIG_ENCODE_CAST_TIMEOUT, 15000);
        BassNative.BASS_SetConfig(BassNative.BASS_CONFIG_ENCODE_QUEUE, 20000);

        // Seeds the smoothed gain with the configured encoder volume so the first callback does
        // not ramp from unity.
        _smoothedGain = (float)Math.Clamp(_config.Audio.EncoderVolumePercent / 100.0, 0.0, 3.0);

        _dsp.UpdateParameters(_config.Audio.InputGainDb, _config.Equalizer, 48000);

        // Reads _config.Encoders[0..3]; each slot's StateChanged is forwarded as
        // EngineStateChanged.
        for (int i = 0; i < 4; i++)
        {
            var slot = new EncoderSlotInstance(_config.Encoders[i]);
            slot.StateChanged += (_) => EngineStateChanged?.Invoke();
            _slots.Add(slot);
        }

        _rtukRecorder = new RtukRecorderService(_config.Rtuk);
        _rtukRecorder.StatusChanged += () => EngineStateChanged?.Invoke();

        // Any capture failure is caught inside StartAudioCapture and shown in ActiveCaptureStatus,
        // so construction continues even without a working sound card.
        StartAudioCapture();

        _rtukRecorder.CheckScheduleAndRotate();

        // Maintenance runs once a second; the heartbeat runs every 25 ms, which matches the block
        // sizes it generates.
        _maintenanceTimer = new Timer(OnMaintenanceTick, null, 1000, 1000);
        _silenceHeartbeatTimer = new Timer(OnHeartbeatTick, null, 25, 25);
    }

    /// <summary>
    /// Lists choices for a capture mode; each list starts with an entry whose empty ID means "use
    /// the system default", which StartAudioCapture resolves. An unknown mode yields an empty list.
    /// </summary>
    public static List<AudioDeviceItem> GetAvailableDevices(string mode)
    {
        var list = new List<AudioDeviceItem>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (mode == "Loopback")
            {
                // The empty device ID makes StartAudioCapture fall back to the default render
                // endpoint.
                list.Add(new AudioDeviceItem("Loopback", "", "★ Varsayılan Sistem Sesi (Bilgisayarda Çalan Ses)"));
                foreach (var dev in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                {
                    list.Add(new AudioDeviceItem("Loopback", dev.ID, $"[Hoparlör / Çıkış] {dev.FriendlyName}"));
                }
            }
            else if (mode == "Input")
            {
                list.Add(new AudioDeviceItem("Input", "", "★ Varsayılan Mikrofon / Hat Girişi (Line-In)"));
                foreach (var dev in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                {
                    list.Add(new AudioDeviceItem("Input", dev.ID, $"[Giriş / Mikser] {dev.FriendlyName}"));
                }
            }
            else if (mode == "TestTone")
            {
                list.Add(new AudioDeviceItem("TestTone", "test", "🎵 Stüdyo Test Ritim & Sinyal Üreteci (Demo)"));
            }
        }
        catch
        {
            // On any enumeration error a generic default entry is appended, after any items
            // already added.
            list.Add(new AudioDeviceItem(mode, "", "Varsayılan Ses Cihazı"));
        }
        return list;
    }

    /// <summary>
    /// Replaces the whole audio config and restarts capture; StartAudioCapture updates the DSP
    /// again with the new device's sample rate.
    /// </summary>
    public void ApplyAudioDeviceConfig(AudioDeviceConfig audioCfg)
    {
        _config.Audio = audioCfg;
        // Uses the current format's rate, or 48000 before any capture has started.
        _dsp.UpdateParameters(_config.Audio.InputGainDb, _config.Equalizer, _captureFormat?.SampleRate ?? 48000);
        StartAudioCapture();
        EngineStateChanged?.Invoke();
    }

    /// <summary>
    /// Takes effect on the next capture callback, which reads these settings directly; no restart
    /// is needed.
    /// </summary>
    public void SetEncoderVolume(double volumePercent, bool independentFromPcVolume)
    {
        // Stored up to 200 %, but the callback clamps the multiplier to 2.5, so 200 % becomes a
        // gain of 2.0.
        _config.Audio.EncoderVolumePercent = Math.Clamp(volumePercent, 0.0, 200.0);
        _config.Audio.IndependentFromPcVolume = independentFromPcVolume;
    }

    public void ApplyEqualizerConfig(EqualizerConfig eqCfg)
    {
        _config.Equalizer = eqCfg;
        _dsp.UpdateParameters(_config.Audio.InputGainDb, _config.Equalizer, _captureFormat?.SampleRate ?? 48000);
    }

    /// <summary>
    /// slotIndex is 1-based (1..4); anything else is ignored without error.
    /// </summary>
    public void ApplyEncoderSlotConfig(int slotIndex, EncoderSlotConfig slotCfg, bool reconnectIfActive)
    {
        if (slotIndex < 1 || slotIndex > 4) return;
        _config.Encoders[slotIndex - 1] = slotCfg;
        var slot = _slots[slotIndex - 1];
        slot.UpdateConfig(slotCfg);

        // Disabling a live slot disconnects it right away. When the slot is enabled and
        // reconnectIfActive is set, Connect is queued whatever the current state is.
        if (!slotCfg.Enabled && slot.State != EncoderConnectionState.Disconnected)
        {
            slot.Disconnect();
        }
        else if (slotCfg.Enabled && reconnectIfActive)
        {
            // Connect runs on the thread pool so a slow network handshake does not block the
            // caller.
            Task.Run(() => slot.Connect());
        }
    }

    public void ApplyRtukConfig(RtukRecordConfig rtukCfg)
    {
        _config.Rtuk = rtukCfg;
        _rtukRecorder.UpdateConfig(rtukCfg);
    }

    /// <summary>
    /// Connects every enabled slot that is not already connected or connecting, each on its own
    /// thread-pool task.
    /// </summary>
    public void StartAllEnabledEncoders()
    {
        foreach (var slot in _slots)
        {
            // Skipping Connecting avoids starting a second connection attempt while one is still
            // in progress.
            if (slot.Config.Enabled && slot.State is not EncoderConnectionState.Connected and not EncoderConnectionState.Connecting)
            {
                Task.Run(() => slot.Connect());
            }
        }
    }

    /// <summary>
    /// Disconnects every slot that is not already Disconnected, on the calling thread.
    /// </summary>
    public void StopAllEncoders()
    {
        foreach (var slot in _slots)
        {
            if (slot.State is not EncoderConnectionState.Disconnected)
            {
                slot.Disconnect();
            }
        }
    }

    /// <summary>
    /// Tears down any previous capture, then starts the configured source. TestTone starts no
    /// device, because the heartbeat generates that audio itself.
    /// </summary>
    public void StartAudioCapture()
    {
        lock (_captureLock)
        {
            // Must run before new handlers are attached, or the old device could still raise
            // callbacks into this engine.
            StopAudioCaptureInternal();
            string mode = _config.Audio.CaptureMode ?? "Loopback";

            // Test tone uses a fixed 44.1 kHz float format to match the generator in
            // OnHeartbeatTick.
            if (mode == "TestTone")
            {
                _captureFormat = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);
                _dsp.UpdateParameters(_config.Audio.InputGainDb, _config.Equalizer, 44100);
                ActiveCaptureStatus = "Test Sinyali Aktif (44.1 kHz Stereo)";
                return;
            }

            try
            {
                using var enumerator = new MMDeviceEnumerator();
                MMDevice? device = null;

                // A stale or unplugged device ID is swallowed here and the code falls back to the
                // default endpoint below.
                if (!string.IsNullOrWhiteSpace(_config.Audio.DeviceId))
                {
                    try { device = enumerator.GetDevice(_config.Audio.DeviceId); }
                    catch { device = null; }
                }

                if (mode == "Input")
                {
                    try
                    {
                        // Keeps an explicitly selected device and only looks up the default
                        // capture endpoint when none was found.
                        device ??= enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
                    }
                    catch
                    {
                        device = null;
                    }

                    if (device == null)
                    {
                        ActiveCaptureStatus = "Mikrofon / Giriş cihazı bulunamadı!";
                        return;
                    }
                    _activeInputDevice = device;

                    // Shared-mode WASAPI capture, without event sync, with a 50 ms buffer.
                    var capture = new WasapiCapture(device, false, 50);
                    _captureFormat = capture.WaveFormat;
                    capture.DataAvailable += OnWasapiDataAvailable;
                    capture.RecordingStopped += OnWasapiRecordingStopped;
                    _waveCapture = capture;
                    capture.StartRecording();
                    ActiveCaptureStatus = $"Giriş: {device.FriendlyName} ({_captureFormat.SampleRate} Hz)";
                }
                else
                {
                    device ??= enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    _activeLoopbackDevice = device;

                    // A new loopback device starts with no assumed attenuation and no peak
                    // history, so compensation is re-learned from scratch.
                    _measuredPcAttenuation = 1.0f;
                    _recentLoopbackPeak = 0f;

                    // Master volume is read once here, then refreshed on every heartbeat tick.
                    try { _currentPcMasterVolume = device.AudioEndpointVolume.MasterVolumeLevelScalar; }
                    catch { _currentPcMasterVolume = 1.0f; }

                    // Pasif (Idle) çekimlerde WASAPI timestamp kayaklanmalarını kilitlemek için 
                    // arka planda bağımsız bir sessiz WasapiOut ana zaman referansı olarak başlatılır.
                    try
                    {
                        _silentClockKeeper = new WasapiOut(device, AudioClientShareMode.Shared, false, 80);
                        _silentClockKeeper.Init(new SilentClockWaveProvider());
                        _silentClockKeeper.Play();
                    }
                    catch
                    {
                        try { _silentClockKeeper?.Dispose(); } catch { }
                        _silentClockKeeper = null;
                    }

                    // Uses the format the endpoint reports, which commonly is 32-bit float, so the
                    // callback parses it without conversion setup.
                    var capture = new WasapiLoopbackCapture(device);
                    _captureFormat = capture.WaveFormat;
                    capture.DataAvailable += OnWasapiDataAvailable;
                    capture.RecordingStopped += OnWasapiRecordingStopped;
                    _waveCapture = capture;
                    capture.StartRecording();
                    ActiveCaptureStatus = $"Sistem Sesi: {device.FriendlyName} ({_captureFormat.SampleRate} Hz)";
                }

                // Retunes the filters to the real capture rate, e.g. 48000 Hz, so equalizer
                // frequencies stay correct.
                _dsp.UpdateParameters(_config.Audio.InputGainDb, _config.Equalizer, _captureFormat.SampleRate);
            }
            catch (Exception ex)
            {
                // On failure the format falls back to 44.1 kHz stereo float so the heartbeat can
                // still feed silence at a known rate.
                _captureFormat = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);
                ActiveCaptureStatus = $"Ses kartı uyarısı: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// Callers must hold _captureLock. Each release step is guarded separately, so one failing
    /// disposal never leaves the others running.
    /// </summary>
    private void StopAudioCaptureInternal()
    {
        if (_waveCapture != null)
        {
            try
            {
                // Handlers are removed before stopping so late buffers from a dying device cannot
                // reach ProcessAndDispatchAudio.
                _waveCapture.DataAvailable -= OnWasapiDataAvailable;
                _waveCapture.RecordingStopped -= OnWasapiRecordingStopped;
                _waveCapture.StopRecording();
            }
            catch { }
            // References are cleared after disposal so a later restart or Dispose does not release
            // the same object twice.
            try { _waveCapture.Dispose(); } catch { }
            _waveCapture = null;
        }

        if (_silentClockKeeper != null)
        {
            try { _silentClockKeeper.Stop(); } catch { }
            try { _silentClockKeeper.Dispose(); } catch { }
            _silentClockKeeper = null;
        }

        if (_activeLoopbackDevice != null)
        {
            try { _activeLoopbackDevice.Dispose(); } catch { }
            _activeLoopbackDevice = null;
        }

        if (_activeInputDevice != null)
        {
            try { _activeInputDevice.Dispose(); } catch { }
            _activeInputDevice = null;
        }
    }

    private void OnWasapiRecordingStopped(object? sender, StoppedEventArgs e)
    {
    }

    /// <summary>
    /// Runs on the capture thread. It converts any supported PCM layout into interleaved stereo
    /// float in _workStereoBuffer, applies the ramped encoder gain, then dispatches. Any exception
    /// is swallowed so the capture thread keeps running.
    /// </summary>
    private void OnWasapiDataAvailable(object? sender, WaveInEventArgs e)
    {
        try
        {
            // Stamps the time of arrival so the heartbeat knows real audio is flowing and does not
            // inject silence.
            if (e.BytesRecorded <= 0 || _captureFormat == null) return;
            Interlocked.Exchange(ref _lastAudioCallbackTick, Environment.TickCount64);

            // Only the first two channels are read; a mono source is copied to both sides.
            int channels = Math.Max(1, _captureFormat.Channels);
            int bits = _captureFormat.BitsPerSample;
            int sampleRate = _captureFormat.SampleRate;

            bool isFloat = _captureFormat.Encoding == WaveFormatEncoding.IeeeFloat ||
                           (_captureFormat is WaveFormatExtensible ext && ext.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);

            // Bytes per frame, e.g. 32-bit stereo gives 4 × 2 = 8 and 24-bit stereo gives 3 × 2 =
            // 6.
            int blockAlign = Math.Max(1, bits / 8) * channels;
            if (blockAlign <= 0) return;

            int frames = e.BytesRecorded / blockAlign;
            if (frames <= 0) return;

            // Integer division drops a trailing partial frame; the loops also stop at a frame
            // whose bytes would run past BytesRecorded.
            int requiredLen = frames * 2;
            if (_workStereoBuffer.Length < requiredLen)
            {
                // Adds 4096 floats of slack so slightly larger later buffers do not force another
                // allocation.
                _workStereoBuffer = new float[requiredLen + 4096];
            }

            float peakHere = 0;

            if (isFloat && bits == 32)
            {
                for (int i = 0; i < frames; i++)
                {
                    int offset = i * blockAlign;
                    // Non-finite float samples are zeroed below so NaN or infinity cannot poison
                    // the filters or the encoders.
                    if (offset + (channels >= 2 ? 8 : 4) > e.BytesRecorded) break;

                    float l = BitConverter.ToSingle(e.Buffer, offset);
                    float r = channels >= 2 ? BitConverter.ToSingle(e.Buffer, offset + 4) : l;

                    if (!float.IsFinite(l)) l = 0.0f;
                    if (!float.IsFinite(r)) r = 0.0f;

                    _workStereoBuffer[i * 2] = l;
                    _workStereoBuffer[i * 2 + 1] = r;

                    float absMax = Math.Max(Math.Abs(l), Math.Abs(r));
                    if (absMax > peakHere) peakHere = absMax;
                }
            }
            else if (!isFloat && bits == 32)
            {
                for (int i = 0; i < frames; i++)
                {
                    int offset = i * blockAlign;
                    if (offset + (channels >= 2 ? 8 : 4) > e.BytesRecorded) break;

                    // Signed 32-bit integers are multiplied by 4.656613E-10, which maps the int
                    // range to about -1..1.
                    int raw1 = BitConverter.ToInt32(e.Buffer, offset);
                    int raw2 = channels >= 2 ? BitConverter.ToInt32(e.Buffer, offset + 4) : raw1;

                    // For example, int.MaxValue times 4.656613E-10 comes out at about 1.0.
                    float l = raw1 * 4.656613E-10f;
                    float r = raw2 * 4.656613E-10f;

                    if (!float.IsFinite(l)) l = 0.0f;
                    if (!float.IsFinite(r)) r = 0.0f;

                    _workStereoBuffer[i * 2] = l;
                    _workStereoBuffer[i * 2 + 1] = r;

                    float absMax = Math.Max(Math.Abs(l), Math.Abs(r));
                    if (absMax > peakHere) peakHere = absMax;
                }
            }
            else if (bits == 16)
            {
                for (int i = 0; i < frames; i++)
                {
                    int offset = i * blockAlign;
                    if (offset + (channels >= 2 ? 4 : 2) > e.BytesRecorded) break;

                    short raw1 = BitConverter.ToInt16(e.Buffer, offset);
                    short raw2 = channels >= 2 ? BitConverter.ToInt16(e.Buffer, offset + 2) : raw1;

                    float l = raw1 / 32768.0f;
                    float r = raw2 / 32768.0f;

                    if (!float.IsFinite(l)) l = 0.0f;
                    if (!float.IsFinite(r)) r = 0.0f;

                    _workStereoBuffer[i * 2] = l;
                    _workStereoBuffer[i * 2 + 1] = r;

                    float absMax = Math.Max(Math.Abs(l), Math.Abs(r));
                    if (absMax > peakHere) peakHere = absMax;
                }
            }
            else if (bits == 24)
            {
                for (int i = 0; i < frames; i++)
                {
                    int offset = i * blockAlign;
                    if (offset + (channels >= 2 ? 6 : 3) > e.BytesRecorded) break;

                    // Little-endian 24-bit samples; casting the top byte to sbyte sign-extends, so
                    // bytes 00 00 80 give -8388608, which is -1.0 after the divide.
                    int raw1 = e.Buffer[offset] | (e.Buffer[offset + 1] << 8) | ((sbyte)e.Buffer[offset + 2] << 16);
                    int raw2 = channels >= 2 ? e.Buffer[offset + 3] | (e.Buffer[offset + 4] << 8) | ((sbyte)e.Buffer[offset + 5] << 16) : raw1;

                    float l = raw1 / 8388608.0f;
                    float r = raw2 / 8388608.0f;

                    if (!float.IsFinite(l)) l = 0.0f;
                    if (!float.IsFinite(r)) r = 0.0f;

                    _workStereoBuffer[i * 2] = l;
                    _workStereoBuffer[i * 2 + 1] = r;

                    float absMax = Math.Max(Math.Abs(l), Math.Abs(r));
                    if (absMax > peakHere) peakHere = absMax;
                }
            }
            else if (bits == 8)
            {
                for (int i = 0; i < frames; i++)
                {
                    int offset = i * blockAlign;
                    if (offset + (channels >= 2 ? 2 : 1) > e.BytesRecorded) break;

                    // 8-bit PCM is unsigned and centred on 128, so 0 maps to -1.0 and 255 to about
                    // 0.99.
                    float l = (e.Buffer[offset] - 128) / 128.0f;
                    float r = channels >= 2 ? (e.Buffer[offset + 1] - 128) / 128.0f : l;

                    if (!float.IsFinite(l)) l = 0.0f;
                    if (!float.IsFinite(r)) r = 0.0f;

                    _workStereoBuffer[i * 2] = l;
                    _workStereoBuffer[i * 2 + 1] = r;

                    float absMax = Math.Max(Math.Abs(l), Math.Abs(r));
                    if (absMax > peakHere) peakHere = absMax;
                }
            }
            else
            {
                // Bilinmeyen/Sıkıştırılmış PCM ise statik gürültü (White Noise hissi) engellenir, canlı sessizlik beslenir
                Array.Clear(_workStereoBuffer, 0, requiredLen);
            }

            // Peak with a decaying memory: each buffer keeps the larger of its own peak and 75 %
            // of the previous value, so 0.8 falls to 0.6 and then 0.45 if the following buffers
            // are silent.
            _recentLoopbackPeak = Math.Max(peakHere, _recentLoopbackPeak * 0.75f);

            // Encoder volume as a multiplier: 100 % is 1.0, and the value is capped at 2.5.
            float baseGain = (float)Math.Clamp(_config.Audio.EncoderVolumePercent / 100.0, 0.0, 2.5);
            float compensatedGain = 1.0f;

            // Compensation only applies to loopback, where captured audio has already passed
            // through the PC volume.
            if (_config.Audio.IndependentFromPcVolume)
            {
                string mode = _config.Audio.CaptureMode ?? "Loopback";
                if (mode == "Loopback")
                {
                    float atten = _measuredPcAttenuation;
                    if (atten < 0.98f)
                    {
                        // Inverts the measured attenuation, e.g. 0.76 gives about 1.32 times gain.
                        // The 0.05 floor caps the boost at 20 times.
                        compensatedGain = 1.0f / Math.Max(0.05f, atten);
                    }
                }
            }

            // Final gain, e.g. a 150 % volume with 1.32 compensation gives about 1.97.
            float targetGain = baseGain * compensatedGain;
            float currentGain = _smoothedGain;
            // Ramps whenever the target has moved or the gain is not unity. Only when both are
            // within 0.0002 of 1.0 is the multiply skipped entirely.
            if (Math.Abs(targetGain - currentGain) > 0.0002f || Math.Abs(currentGain - 1.0f) > 0.0002f)
            {
                for (int i = 0; i < frames; i++)
                {
                    // A one-pole ramp of 0.1 % per frame: from 1.0 toward 2.0 it reaches about
                    // 1.63 after 1000 frames.
                    currentGain += (targetGain - currentGain) * 0.001f;
                    _workStereoBuffer[i * 2] *= currentGain;
                    _workStereoBuffer[i * 2 + 1] *= currentGain;
                }
                _smoothedGain = currentGain;
            }
            else
            {
                // Reached only when both values are effectively 1.0, so the samples are left
                // unscaled.
                _smoothedGain = targetGain;
            }

            // _workStereoBuffer may hold more than frames × 2 values; only the first frames × 2
            // are processed.
            ProcessAndDispatchAudio(_workStereoBuffer, frames, sampleRate);
        }
        catch (Exception)
        {
        }
    }

    // Donma yapan cihaz veri akışlarında zamanlayıcı ile canlı sessizlik/test sinyali besleme
    private void OnHeartbeatTick(object? state)
    {
        // Runs every 25 ms on a timer thread. Loopback volume handling and attenuation estimation
        // come first; then it either generates a test-tone block or fills in silence when capture
        // has stalled.
        string mode = _config.Audio.CaptureMode ?? "Loopback";
        if (mode == "Loopback" && _activeLoopbackDevice != null)
        {
            try
            {
                var ep = _activeLoopbackDevice;
                var vol = ep.AudioEndpointVolume;
                float masterLevel = vol.MasterVolumeLevelScalar;
                // Refreshes the master volume every tick.
                _currentPcMasterVolume = masterLevel;

                if (_config.Audio.IndependentFromPcVolume)
                {
                    // With independence enabled, a muted endpoint is unmuted, and the system
                    // volume is raised to 2 % if it sits below that.
                    if (vol.Mute)
                    {
                        vol.Mute = false;
                        if (vol.MasterVolumeLevelScalar < 0.02f)
                        {
                            vol.MasterVolumeLevelScalar = 0.02f;
                        }
                    }

                    // At 98 % or more the PC volume counts as unity and compensation is turned
                    // off.
                    if (masterLevel >= 0.98f)
                    {
                        _measuredPcAttenuation = 1.0f;
                    }
                    else
                    {
                        _sessionCheckCounter++;
                        // Masking with 3 scans sessions on every fourth tick, roughly every 100
                        // ms.
                        if ((_sessionCheckCounter & 0x3) == 0)
                        {
                            float maxOtherPeak = 0f;
                            int selfPid = Environment.ProcessId;
                            var sessions = ep.AudioSessionManager.Sessions;
                            for (int i = 0; i < sessions.Count; i++)
                            {
                                var session = sessions[i];
                                // The engine's own process is skipped so the silent clock-keeper
                                // stream does not distort the comparison.
                                if ((int)session.GetProcessID == selfPid) continue;
                                float rawPeak = session.AudioMeterInformation.MasterPeakValue;
                                float atten = session.SimpleAudioVolume.Volume;
                                // The loudest other session's peak after its own volume is the
                                // level expected in the loopback signal before the master volume
                                // applies.
                                float sessionPeak = rawPeak * atten;
                                if (sessionPeak > maxOtherPeak) maxOtherPeak = sessionPeak;
                            }

                            float observedPeak = _recentLoopbackPeak;
                            // Below 0.04 other apps are too quiet for a reliable ratio, so the
                            // previous estimate is kept.
                            if (maxOtherPeak > 0.04f)
                            {
                                // If loopback shows at least 80 % of the expected peak, no
                                // attenuation is assumed.
                                if (observedPeak >= maxOtherPeak * 0.80f)
                                {
                                    _measuredPcAttenuation = 1.0f;
                                }
                                else if (observedPeak > 0.001f)
                                {
                                    // Example: expected 0.5 and observed 0.1 give 0.2; starting
                                    // from 1.0, one update moves to 1.0 + (0.2 - 1.0) × 0.3 =
                                    // 0.76.
                                    float estimatedAtten = Math.Clamp(observedPeak / maxOtherPeak, 0.05f, 1.0f);
                                    _measuredPcAttenuation += (estimatedAtten - _measuredPcAttenuation) * 0.3f;
                                }
                            }
                        }
                    }
                }
                else
                {
                    _measuredPcAttenuation = 1.0f;
                }
            }
            catch
            {
                _currentPcMasterVolume = 1.0f;
                _measuredPcAttenuation = 1.0f;
            }
        }

        if (mode == "TestTone")
        {
            // 1102 frames is about 25 ms at 44.1 kHz, matching the timer period; a new array per
            // tick keeps it apart from the capture buffer.
            int frames = 1102;
            int stereoLen = frames * 2;
            float[] fbuf = new float[stereoLen];
            float tGain = (float)Math.Clamp(_config.Audio.EncoderVolumePercent / 100.0, 0.0, 2.5);

            for (int i = 0; i < frames; i++)
            {
                // Advances by one sample period at 44.1 kHz (1/44100 s).
                _testToneTime += 0.000022675736961451248; 
                // A 2.1 Hz sawtooth drives a decaying envelope that drops from 0.80 at each beat
                // to about 0.157 just before the next one.
                double trem = Math.Exp(-(_testToneTime * 2.1D % 1.0D) * 4.5D) * 0.65D + 0.15D;

                // f1 sweeps 0..220 Hz and f2 sweeps 165..275 Hz; phases add up per sample so the
                // pitch glides without clicks.
                double f1 = 110.0 + 110.0 * Math.Sin(_testToneTime * 0.5);
                double f2 = 220.0 + 55.0 * Math.Cos(_testToneTime * 0.7);

                _testTonePhase1 += 2.0 * Math.PI * f1 / 44100.0;
                _testTonePhase2 += 2.0 * Math.PI * f2 / 44100.0;

                // Applies the encoder volume directly, because the test tone skips the capture
                // callback's gain ramp.
                float lSample = (float)(Math.Sin(_testTonePhase1) * trem * 0.75 + Math.Sin(_testTonePhase2 * 2.0) * 0.15) * tGain;
                float rSample = (float)(Math.Sin(_testTonePhase2) * trem * 0.70 + Math.Cos(_testTonePhase1 * 1.5) * 0.20) * tGain;

                fbuf[i * 2] = lSample;
                fbuf[i * 2 + 1] = rSample;
            }

            ProcessAndDispatchAudio(fbuf, frames, 44100);
            return;
        }

        // Loopback cihaz uykuya geçtiyse (test akışlarında)
        long elapsed = Environment.TickCount64 - Interlocked.Read(ref _lastAudioCallbackTick);
        // Applies in Input and Loopback modes: after 500 ms without a capture callback, 25 ms of
        // silence per tick keeps the encoders and the recorder receiving data.
        if (elapsed >= 500)
        {
            int sr = _captureFormat?.SampleRate ?? 48000;
            // Rate / 40 is 25 ms worth of frames, e.g. 1200 frames at 48000 Hz.
            int frames = sr / 40;
            int stereoLen = frames * 2;
            // Donma yapan cihaz veri akışlarında zamanlayıcı ile canlı sessizlik/olmayan ses beslemesi
            float[] fbuf = new float[stereoLen];
            ProcessAndDispatchAudio(fbuf, frames, sr);
        }
    }

    /// <summary>
    /// Common sink for both threads. Under _processLock it runs the DSP in place, updates the
    /// meters from the post-DSP peaks, and passes the same buffer to each connected slot and to the
    /// recorder while recording.
    /// </summary>
    private void ProcessAndDispatchAudio(float[] stereoBuffer, int frames, int sampleRate)
    {
        // Yakalama iş parçacığı ve kalp atışı zamanlayıcısı sesi sırayla işler (DSP, VU metre, encoder ve RTÜK beslemesi)
        lock (_processLock)
        {
            _dsp.ProcessStereoInterleaved(stereoBuffer, frames * 2, out float peakL, out float peakR);

            // VU rises at once to a new peak and otherwise falls 14 % per call, e.g. 0.5 to 0.43.
            if (peakL >= _vuLeft) _vuLeft = peakL; else _vuLeft = Math.Max(0f, _vuLeft * 0.86f);
            if (peakR >= _vuRight) _vuRight = peakR; else _vuRight = Math.Max(0f, _vuRight * 0.86f);

            // Peak hold falls linearly by 0.008 per call, so it drops from 1.0 to 0 in 125 calls;
            // the rate depends on how often audio arrives.
            if (peakL >= _peakHoldLeft) _peakHoldLeft = peakL; else _peakHoldLeft = Math.Max(0f, _peakHoldLeft - 0.008f);
            if (peakR >= _peakHoldRight) _peakHoldRight = peakR; else _peakHoldRight = Math.Max(0f, _peakHoldRight - 0.008f);

            for (int i = 0; i < _slots.Count; i++)
            {
                var slot = _slots[i];
                // Slots in any state other than Connected are skipped, so nothing is buffered for
                // them while they connect.
                if (slot.State == EncoderConnectionState.Connected)
                {
                    slot.FeedAudio(stereoBuffer, frames, sampleRate);
                }
            }

            if (_rtukRecorder.IsRecording)
            {
                _rtukRecorder.FeedAudio(stereoBuffer, frames, sampleRate);
            }
        }
    }

    /// <summary>
    /// Once a second, runs each slot's maintenance and the recorder's schedule check; an exception
    /// from any of them ends that tick silently.
    /// </summary>
    private void OnMaintenanceTick(object? state)
    {
        try
        {
            foreach (var slot in _slots)
            {
                slot.TickMaintenance();
            }
            _rtukRecorder.CheckScheduleAndRotate();
        }
        catch { }
    }

    /// <summary>
    /// Waits for any running timer callbacks before tearing down, so no tick touches disposed slots
    /// or devices.
    /// </summary>
    public void Dispose()
    {
        // Çalışmakta olan zamanlayıcı geri çağrılarının bitmesi beklenir; sonra slotlar, kayıt ve BASS kapatılır
        _maintenanceTimer.DisposeAsync().AsTask().Wait();
        _silenceHeartbeatTimer.DisposeAsync().AsTask().Wait();
        // Takes the capture lock so a concurrent StartAudioCapture cannot start a new device
        // during shutdown.
        lock (_captureLock)
        {
            StopAudioCaptureInternal();
        }
        foreach (var slot in _slots)
        {
            slot.Dispose();
        }
        _rtukRecorder.Dispose();

        // BASS is released last, after the slots and the recorder have been disposed.
        BassNative.BASS_Free();
    }
}
