/*
 * Records the broadcast into one MP3 file per clock hour while Enabled is set and the weekly
 * schedule allows it. CheckScheduleAndRotate is called periodically: it stops or starts files,
 * opens a new file when the hour or date changes, and every six hours deletes archives older than
 * the retention period. FeedAudio resamples incoming stereo to the configured format and writes it
 * to the current encoder. Rotation and writing share one lock, so a file is never swapped in the
 * middle of a write. IsRecording and StatusText change only through SetStatus, which raises
 * StatusChanged when either one differs.
 */
using System;
using System.IO;
using QuaneNix.Models;

namespace QuaneNix.Audio;

/// <summary>
/// Records the broadcast into hourly MP3 archive files according to the configured weekly schedule.
/// </summary>
public sealed class RtukRecorderService : IDisposable
{
    private const uint DecodeFloatStreamFlags = BassNative.BASS_STREAM_DECODE | BassNative.BASS_SAMPLE_FLOAT;
    private const uint UnicodeAutoFreeEncodeFlags = BassNative.BASS_UNICODE | BassNative.BASS_ENCODE_AUTOFREE;

    private RtukRecordConfig _config;
    private uint _dummyStream;
    private uint _encodeHandle;

    private readonly object _lock = new();
    /// <summary>
    /// Date and hour of the open file; _activeHour is -1 whenever no file is open, so the next
    /// scheduled check always opens one.
    /// </summary>
    private DateTime _activeDate = DateTime.MinValue;
    private int _activeHour = -1;
    private readonly StudioResampler _resampler = new();
    /// <summary>
    /// MinValue makes the first scheduled check run a cleanup.
    /// </summary>
    private DateTime _lastRetentionCheck = DateTime.MinValue;
    private float[] _floatBuffer = new float[16384];

    public bool IsRecording { get; private set; }
    public DateTime? CurrentFileStartTime { get; private set; }
    public string StatusText { get; private set; } = "RTÜK Kayıt Kapalı";
    public string CurrentFilePath { get; private set; } = "";

    public event Action? StatusChanged;

    public RtukRecorderService(RtukRecordConfig config)
    {
        _config = config;
        _config.EnsureValid();
    }

    public void UpdateConfig(RtukRecordConfig newConfig)
    {
        lock (_lock)
        {
            // Only settings that shape the file force a new one. After a stop here, IsRecording is
            // false, so the CheckScheduleAndRotate that follows opens a file with the new settings
            // if the current hour is scheduled.
            bool formatChanged = _config.Bitrate != newConfig.Bitrate
                || _config.SampleRate != newConfig.SampleRate
                || _config.Channels != newConfig.Channels
                || _config.OutputFolder != newConfig.OutputFolder
                || _config.CreateDailySubfolders != newConfig.CreateDailySubfolders;

            _config = newConfig;
            _config.EnsureValid();

            if (!_config.Enabled)
            {
                StopCurrentFile("RTÜK Kayıt Pasif");
                return;
            }

            if (formatChanged && IsRecording)
            {
                StopCurrentFile("Ayarlar güncelleniyor...");
            }
        }

        CheckScheduleAndRotate();
    }

    public void CheckScheduleAndRotate()
    {
        lock (_lock)
        {
            if (!_config.Enabled)
            {
                // Once the recorder is stopped and marked passive, later calls do nothing.
                if (IsRecording || StatusText != "RTÜK Kayıt Pasif")
                {
                    StopCurrentFile("RTÜK Kayıt Pasif");
                }
                return;
            }

            var now = DateTime.Now;
            if (!_config.IsScheduledFor(now))
            {
                // The waiting text names the day and hour, so it changes once an hour and
                // SetStatus raises StatusChanged then, not on every check.
                string waitingText = $"Zamanlayıcı Beklemede ({RtukRecordConfig.GetTurkishDayName(now.DayOfWeek)} {now:HH}:00 seçili değil)";
                if (IsRecording)
                {
                    StopCurrentFile(waitingText);
                    return;
                }
                SetStatus(false, waitingText);
                return;
            }

            // Example: a file opened at 14:10 stays open through 14:59, and the first check at
            // 15:00 or later sees hour 15 and rotates. A failed start leaves IsRecording false, so
            // each later check retries.
            if (!IsRecording || _activeHour != now.Hour || _activeDate != now.Date)
            {
                StartNewHourlyFile(now);
            }

            // Runs at most once per six hours, and only while the current hour is scheduled.
            if (_config.RetentionDays > 0 && (now - _lastRetentionCheck).TotalHours >= 6.0)
            {
                _lastRetentionCheck = now;
                CleanupOldArchives(now);
            }
        }
    }

    private void StartNewHourlyFile(DateTime now)
    {
        // Passing null keeps the status text and file path until the new file is open, so a
        // rotation does not briefly show a stopped state.
        StopCurrentFile(null);

        try
        {
            string rootFolder = _config.OutputFolder;
            if (string.IsNullOrWhiteSpace(rootFolder))
            {
                rootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BRAVANIA_RTUK_Kayit");
            }

            string targetFolder = rootFolder;
            if (_config.CreateDailySubfolders)
            {
                // The folder name is the date as yyyy-MM-dd followed by the day name.
                string dayFolder = $"{now:yyyy-MM-dd}_{RtukRecordConfig.GetTurkishDayName(now.DayOfWeek)}";
                targetFolder = Path.Combine(rootFolder, dayFolder);
            }

            Directory.CreateDirectory(targetFolder);

            // Example: a start at 23:20 gives "..._Saat_23-00_00-00.mp3", with the end hour
            // wrapping to 00.
            int nextHour = (now.Hour + 1) % 24;
            string fileName = $"{now:yyyy-MM-dd}_Saat_{now.Hour:D2}-00_{nextHour:D2}-00.mp3";
            string filePath = Path.Combine(targetFolder, fileName);

            // Do not overwrite an existing recording of the same hour
            if (File.Exists(filePath) && new FileInfo(filePath).Length > 1024L)
            {
                // A same-name file of 1024 bytes or less is overwritten; a larger one gets a
                // suffix with the start time, such as "_devam_14-37-05".
                string continuationName = $"{now:yyyy-MM-dd}_Saat_{now.Hour:D2}-00_{nextHour:D2}-00_devam_{now:HH-mm-ss}.mp3";
                filePath = Path.Combine(targetFolder, continuationName);
            }

            // FeedAudio applies the same clamps, so the samples it writes match the format opened
            // here.
            uint sampleRate = (uint)Math.Clamp(_config.SampleRate, 22050, 48000);
            uint channels = (uint)(_config.Channels == 1 ? 1 : 2);
            int bitrate = Math.Clamp(_config.Bitrate, 32, 320);

            // The stream only carries the format for the encoder; FeedAudio pushes the audio in.
            _dummyStream = BassNative.BASS_StreamCreate(sampleRate, channels, DecodeFloatStreamFlags, BassNative.STREAMPROC_DUMMY, IntPtr.Zero);
            if (_dummyStream == 0u)
            {
                int errorCode = BassNative.BASS_ErrorGetCode();
                SetStatus(false, $"RTÜK Kayıt Hatası: Ses akışı açılamadı ({errorCode})");
                return;
            }

            _encodeHandle = BassNative.BASS_Encode_MP3_StartFile(_dummyStream, $"-b {bitrate} --cbr -q 0", UnicodeAutoFreeEncodeFlags, filePath);
            if (_encodeHandle == 0u)
            {
                int errorCode = BassNative.BASS_ErrorGetCode();
                // The stream is freed here because no encoder took it over.
                BassNative.BASS_StreamFree(_dummyStream);
                _dummyStream = 0u;
                SetStatus(false, "RTÜK Dosya Hatası: " + BassNative.GetTurkishErrorMessage(errorCode));
                return;
            }

            _resampler.Reset();
            _activeDate = now.Date;
            _activeHour = now.Hour;
            CurrentFilePath = filePath;
            CurrentFileStartTime = now;
            SetStatus(true, $"RTÜK KAYITTA: {Path.GetFileName(filePath)} ({bitrate} kbps)");
        }
        catch (Exception ex)
        {
            SetStatus(false, "RTÜK Klasör Hatası: " + ex.Message);
        }
    }

    private void StopCurrentFile(string? newStatusText)
    {
        if (_encodeHandle != 0u)
        {
            BassNative.BASS_Encode_Stop(_encodeHandle);
            _encodeHandle = 0u;
        }

        if (_dummyStream != 0u)
        {
            BassNative.BASS_StreamFree(_dummyStream);
            _dummyStream = 0u;
        }

        _resampler.Reset();
        _activeHour = -1;
        CurrentFileStartTime = null;

        if (newStatusText != null)
        {
            CurrentFilePath = "";
            SetStatus(false, newStatusText);
        }
    }

    public unsafe void FeedAudio(float[] stereoFloat, int stereoFrames, int inputSampleRate)
    {
        try
        {
            lock (_lock)
            {
                // Audio that arrives while no file is open, including between a stop and the next
                // rotation, is dropped; exceptions are swallowed so the caller's audio path keeps
                // running.
                if (!IsRecording || _encodeHandle == 0u || stereoFrames <= 0) return;

                int targetRate = Math.Clamp(_config.SampleRate, 22050, 48000);
                int targetChannels = _config.Channels == 1 ? 1 : 2;

                int sampleCount = _resampler.ProcessToFloat(stereoFloat, stereoFrames, inputSampleRate, targetRate, targetChannels, ref _floatBuffer);
                if (sampleCount > 0)
                {
                    fixed (float* samples = _floatBuffer)
                    {
                        BassNative.BASS_Encode_Write(_encodeHandle, (nint)samples, (uint)(sampleCount * sizeof(float)));
                    }
                }
            }
        }
        catch { }
    }

    private void CleanupOldArchives(DateTime now)
    {
        if (_config.RetentionDays <= 0 || string.IsNullOrWhiteSpace(_config.OutputFolder)) return;

        try
        {
            if (!Directory.Exists(_config.OutputFolder)) return;

            // Example: with RetentionDays 30, every .mp3 under the folder or its subfolders last
            // written more than 30 days ago is deleted, except the current file; the first error
            // ends the pass.
            var cutoff = now.AddDays(-_config.RetentionDays);
            foreach (var file in Directory.GetFiles(_config.OutputFolder, "*.mp3", SearchOption.AllDirectories))
            {
                if (file.Equals(CurrentFilePath, StringComparison.OrdinalIgnoreCase)) continue;

                var info = new FileInfo(file);
                if (info.LastWriteTime < cutoff)
                {
                    info.Delete();
                }
            }
        }
        catch { }
    }

    private void SetStatus(bool recording, string text)
    {
        bool changed = IsRecording != recording || StatusText != text;
        IsRecording = recording;
        StatusText = text;
        if (changed)
        {
            StatusChanged?.Invoke();
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Uses the same lock as FeedAudio, so the encoder is not stopped in the middle of a
            // write.
            StopCurrentFile("Durduruldu");
        }
    }
}
