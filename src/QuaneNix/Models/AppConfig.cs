/*
 * Holds the application's persisted settings as one object graph, stored as indented JSON in a
 * config.json file under the user's roaming application data folder. Load reads and deserializes
 * that file, and falls back to a fresh default object when the file is absent, deserializes to
 * null or cannot be read. Save writes the current state back. Load runs EnsureValid after
 * deserializing and Save runs it before serializing, so the rest of the program can index four
 * encoder slots, ten equalizer bands and a seven-by-twenty-four recording schedule without extra
 * checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace QuaneNix.Models;

/// <summary>
/// Properties absent from the stored JSON keep the initializer values below, because the
/// deserializer builds the object through the parameterless constructor first.
/// </summary>
public class AppConfig
{
    public bool AutoStartStreamingOnLaunch { get; set; } = false;
    public bool MinimizeToTrayOnClose { get; set; } = false;
    public int ThemeIndex { get; set; } = 0;
    public AudioDeviceConfig Audio { get; set; } = new AudioDeviceConfig();
    public EqualizerConfig Equalizer { get; set; } = new EqualizerConfig();
    public List<EncoderSlotConfig> Encoders { get; set; } = CreateDefaultEncoders();
    public RtukRecordConfig Rtuk { get; set; } = new RtukRecordConfig();

    private static List<EncoderSlotConfig> CreateDefaultEncoders()
    {
        // All four defaults use port 8000. The two Shoutcast slots are told apart by StreamId 1
        // and 2 and the two Icecast slots by mountpoint, and each starts disabled because Enabled
        // defaults to false. List order matters, because EnsureValid pads a short list with the
        // entries at the same positions here.
        return new List<EncoderSlotConfig>
        {
            new EncoderSlotConfig { SlotIndex = 1, Name = "Encoder 1", ServerType = "ShoutcastV2", Port = 8000, StreamId = 1, Codec = "MP3", Bitrate = 128 },
            new EncoderSlotConfig { SlotIndex = 2, Name = "Encoder 2", ServerType = "ShoutcastV2", Port = 8000, StreamId = 2, Codec = "AAC+", Bitrate = 64 },
            new EncoderSlotConfig { SlotIndex = 3, Name = "Encoder 3", ServerType = "IcecastV2",  Port = 8000, Mountpoint = "/live",  Codec = "MP3", Bitrate = 128 },
            new EncoderSlotConfig { SlotIndex = 4, Name = "Encoder 4", ServerType = "IcecastV2",  Port = 8000, Mountpoint = "/mobil", Codec = "AAC+", Bitrate = 64 }
        };
    }

    /// <summary>
    /// Creates the folder on every read of the path, so callers can write the file without checking
    /// that the directory exists.
    /// </summary>
    public static string ConfigFilePath
    {
        get
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaneNix");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "config.json");
        }
    }

    /// <summary>
    /// Returns defaults without writing them, so the file on disk is only replaced when Save is
    /// called later.
    /// </summary>
    public static AppConfig Load()
    {
        try
        {
            if (File.Exists(ConfigFilePath))
            {
                string json = File.ReadAllText(ConfigFilePath);
                var cfg = JsonSerializer.Deserialize<AppConfig>(json);
                // A file holding only the JSON literal null deserializes to null and falls through
                // to the defaults without being backed up.
                if (cfg != null)
                {
                    cfg.EnsureValid();
                    return cfg;
                }
            }
        }
        catch
        {
            // Okunamayan ayar dosyası, varsayılanlarla yapılacak ilk kayıt üzerine yazmadan önce yedeklenir
            try { File.Copy(ConfigFilePath, ConfigFilePath + ".bak", true); } catch { }
        }

        // Defaults also pass through EnsureValid, so both return paths hand back an object in the
        // same repaired shape.
        var defaultCfg = new AppConfig();
        defaultCfg.EnsureValid();
        return defaultCfg;
    }

    /// <summary>
    /// Repairs the object before writing, so the file never holds a null section or a wrong-sized
    /// band array. Any failure, such as an unwritable folder, is reported as false rather than
    /// thrown.
    /// </summary>
    public bool Save()
    {
        try
        {
            EnsureValid();
            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(this, options);
            File.WriteAllText(ConfigFilePath, json);
            return true;
        }
        catch { return false; }
    }

    public void EnsureValid()
    {
        if (Audio == null) Audio = new AudioDeviceConfig();
        if (Equalizer == null) Equalizer = new EqualizerConfig();

        // A band array of any length other than ten is discarded rather than trimmed or padded, so
        // every stored gain resets to 0 dB. Ten matches the Frequencies and BandLabels tables.
        if (Equalizer.BandGainsDb == null || Equalizer.BandGainsDb.Length != 10)
        {
            Equalizer.BandGainsDb = new double[10];
        }

        // Ensure there are at least 4 encoder slot entries
        if (Encoders == null || Encoders.Count < 4)
        {
            var defEncoders = CreateDefaultEncoders();
            if (Encoders == null) Encoders = new List<EncoderSlotConfig>();
            // Padding starts at the current count and copies the default at the same position.
            // With two stored slots, i runs 2 and 3 and adds the defaults named Encoder 3 and
            // Encoder 4, the Icecast ones. Lists longer than four are kept as they are.
            for (int i = Encoders.Count; i < 4; i++)
            {
                Encoders.Add(defEncoders[i]);
            }
        }
        
        for (int i = 0; i < 4; i++)
        {
            // Slot numbers are rewritten to positions 1 to 4 whatever the file said, so SlotIndex
            // matches list order for the first four entries. Entries after the fourth are not
            // renumbered.
            Encoders[i].SlotIndex = i + 1;
            if (string.IsNullOrWhiteSpace(Encoders[i].Name))
                Encoders[i].Name = $"Encoder {i + 1}";
        }

        if (Rtuk == null) Rtuk = new RtukRecordConfig();
        Rtuk.EnsureValid();
    }
}

public class AudioDeviceConfig
{
    public string CaptureMode { get; set; } = "Loopback";
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "Varsayılan Sistem Sesi (Loopback)";
    public double InputGainDb { get; set; } = 0.0;
    public double EncoderVolumePercent { get; set; } = 100.0;
    public bool IndependentFromPcVolume { get; set; } = true;
}

public class EqualizerConfig
{
    /// <summary>
    /// Parallel to BandLabels and to each instance's BandGainsDb: index k is the frequency in hertz
    /// of band k, from 31 at index 0 to 16000 at index 9.
    /// </summary>
    public static readonly double[] Frequencies = { 31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };
    public static readonly string[] BandLabels = { "31Hz", "62Hz", "125Hz", "250Hz", "500Hz", "1kHz", "2kHz", "4kHz", "8kHz", "16kHz" };

    public bool Enabled { get; set; } = true;
    public string PresetName { get; set; } = "Düz (Flat)";
    public double PreampDb { get; set; } = 0.0;
    public double[] BandGainsDb { get; set; } = new double[10];
}

public class EncoderSlotConfig
{
    public int SlotIndex { get; set; } = 1;
    public bool Enabled { get; set; } = false;
    public string Name { get; set; } = "Encoder 1";
    public string ServerType { get; set; } = "ShoutcastV2"; // "ShoutcastV2" or "IcecastV2"
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 8000;
    public string Password { get; set; } = "";
    public string Username { get; set; } = "";

    // Shoutcast specific
    public int StreamId { get; set; } = 1;

    // Icecast specific
    public string Mountpoint { get; set; } = "/live";

    // Encoding settings
    public string Codec { get; set; } = "MP3"; // "MP3" or "AAC+"
    public int Bitrate { get; set; } = 128;
    public int SampleRate { get; set; } = 44100;
    public int Channels { get; set; } = 2;

    // Metadata fields
    public string StationName { get; set; } = "BRAVANIA RADYO";
    public string StationGenre { get; set; } = "Türkçe Pop";
    public string StationUrl { get; set; } = "https://www.station.example";
    public string StationDescription { get; set; } = "BRAVANIA Encoder Canlı Yayın";
    public bool IsPublic { get; set; } = true;
    public bool AutoReconnect { get; set; } = true;

    // Title/Metadata options
    public string MetadataMode { get; set; } = "CustomText";
    public string MetadataDefaultTitle { get; set; } = "Canlı Yayın";
    public string MetadataTextFilePath { get; set; } = "";

    // Stats configuration
    public int StatsPort { get; set; } = 0;
    public bool UseSsl { get; set; } = false;
}

public class RtukRecordConfig
{
    public bool Enabled { get; set; } = false;
    public string OutputFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BRAVANIA_RTUK_Kayit");
    public int Bitrate { get; set; } = 64;
    public int SampleRate { get; set; } = 44100;
    public int Channels { get; set; } = 2;
    /// <summary>
    /// Has no initializer, so it is 0 in new objects and whenever it is missing from the file.
    /// </summary>
    public int RetentionDays { get; set; }
    public bool CreateDailySubfolders { get; set; } = true;
    /// <summary>
    /// Indexed as [day][hour], with Monday as day 0 and hours 0 to 23. The default marks every hour
    /// of the week as scheduled.
    /// </summary>
    public bool[][] WeeklySchedule { get; set; } = CreateFullWeekSchedule();

    public static bool[][] CreateFullWeekSchedule()
    {
        var grid = new bool[7][];
        for (int d = 0; d < 7; d++)
        {
            grid[d] = new bool[24];
            for (int h = 0; h < 24; h++)
                grid[d][h] = true;
        }
        return grid;
    }

    public void EnsureValid()
    {
        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            OutputFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BRAVANIA_RTUK_Kayit");
        }
        
        // A wrong outer length replaces the whole grid. A single bad row is rebuilt with all 24
        // hours set to true and the other days are kept as stored, so a damaged row marks that
        // whole day as scheduled.
        if (WeeklySchedule == null || WeeklySchedule.Length != 7)
        {
            WeeklySchedule = CreateFullWeekSchedule();
        }
        else
        {
            for (int i = 0; i < 7; i++)
            {
                if (WeeklySchedule[i] == null || WeeklySchedule[i].Length != 24)
                {
                    WeeklySchedule[i] = new bool[24];
                    for (int j = 0; j < 24; j++) WeeklySchedule[i][j] = true;
                }
            }
        }
    }

    /// <summary>
    /// Repairs the grid before indexing, so a malformed schedule cannot throw here. DayOfWeek
    /// numbers Sunday as 0, so the switch remaps to the Monday-first grid. For example, a Sunday at
    /// 14:30 gives dayIdx 6 and reads WeeklySchedule[6][14]. Minutes are ignored, so each whole
    /// hour shares one flag.
    /// </summary>
    public bool IsScheduledFor(DateTime dt)
    {
        EnsureValid();
        int dayIdx = dt.DayOfWeek switch
        {
            DayOfWeek.Monday => 0,
            DayOfWeek.Tuesday => 1,
            DayOfWeek.Wednesday => 2,
            DayOfWeek.Thursday => 3,
            DayOfWeek.Friday => 4,
            DayOfWeek.Saturday => 5,
            DayOfWeek.Sunday => 6,
            _ => 0
        };
        return WeeklySchedule[dayIdx][dt.Hour];
    }

    /// <summary>
    /// Maps a weekday to its Turkish name, with a generic word as the fallback for values outside
    /// the seven named days.
    /// </summary>
    public static string GetTurkishDayName(DayOfWeek dow)
    {
        return dow switch
        {
            DayOfWeek.Monday => "Pazartesi",
            DayOfWeek.Tuesday => "Salı",
            DayOfWeek.Wednesday => "Çarşamba",
            DayOfWeek.Thursday => "Perşembe",
            DayOfWeek.Friday => "Cuma",
            DayOfWeek.Saturday => "Cumartesi",
            DayOfWeek.Sunday => "Pazar",
            _ => "Gün"
        };
    }
}
