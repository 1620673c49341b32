/*
 * Tests AppConfig's file storage. Each test points XDG_CONFIG_HOME at a fresh temporary folder,
 * and Dispose restores the previous value and deletes that folder. The tests cover reloading saved
 * changes, falling back to defaults on unparsable JSON while keeping the broken text in a .bak
 * file, Save returning false when the file cannot be written, and Load padding short lists and
 * arrays to their full sizes.
 */
using QuaneNix.Models;
using Xunit;

namespace QuaneNix.Tests;

public class AppConfigTests : IDisposable
{
    private readonly string _configHome = Directory.CreateTempSubdirectory("quanenix-config-").FullName;
    private readonly string? _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public AppConfigTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
        Directory.Delete(_configHome, true);
    }

    [Fact]
    public void SaveThenLoadGivesBackChangedValues()
    {
        var config = AppConfig.Load();
        config.ThemeIndex = 7;
        config.Audio.CaptureMode = "TestTone";
        config.Equalizer.BandGainsDb[3] = 4.5;
        config.Encoders[2].Host = "yayin.example";
        config.Encoders[2].Enabled = true;
        config.Rtuk.WeeklySchedule[6][23] = false;
        config.Save();

        // Confirms the environment variable really moved the config file into the test folder
        // before anything is reloaded.
        Assert.StartsWith(_configHome, AppConfig.ConfigFilePath);
        var loaded = AppConfig.Load();
        Assert.Equal(7, loaded.ThemeIndex);
        Assert.Equal("TestTone", loaded.Audio.CaptureMode);
        Assert.Equal(4.5, loaded.Equalizer.BandGainsDb[3]);
        Assert.Equal("yayin.example", loaded.Encoders[2].Host);
        Assert.True(loaded.Encoders[2].Enabled);
        Assert.False(loaded.Rtuk.WeeklySchedule[6][23]);
    }

    [Fact]
    public void BrokenConfigLoadsAsDefaultsAndIsKeptAsABackup()
    {
        // The JSON is cut off, so its ThemeIndex of 3 must not survive; the defaults (ThemeIndex
        // 0, four encoders, Loopback capture) come back instead.
        const string broken = "{ \"ThemeIndex\": 3, \"Encoders\": [ broken";
        File.WriteAllText(AppConfig.ConfigFilePath, broken);

        var loaded = AppConfig.Load();

        Assert.Equal(0, loaded.ThemeIndex);
        Assert.Equal(4, loaded.Encoders.Count);
        Assert.Equal("Loopback", loaded.Audio.CaptureMode);

        Assert.True(loaded.Save());
        // After the next successful save, the broken text must sit unchanged in the .bak file
        // beside the config.
        Assert.Equal(broken, File.ReadAllText(AppConfig.ConfigFilePath + ".bak"));
    }

    [Fact]
    public void SaveSaysSoWhenTheFileCannotBeWritten()
    {
        // A directory standing at the config file's path makes the write fail, and Save must
        // report this by returning false rather than throwing.
        Directory.CreateDirectory(AppConfig.ConfigFilePath);

        Assert.False(new AppConfig().Save());
    }

    [Fact]
    public void IncompleteConfigIsRepairedOnLoad()
    {
        // The file holds one encoder with an empty name, two band gains and a one-day, one-hour
        // schedule. Load must pad these to 4 encoders numbered 1 to 4, 10 bands and a 7 by 24
        // schedule, keeping the given host and naming the nameless encoder "Encoder 1".
        File.WriteAllText(AppConfig.ConfigFilePath,
            "{ \"Encoders\": [ { \"Name\": \"\", \"Host\": \"a.example\" } ], \"Equalizer\": { \"BandGainsDb\": [1, 2] }, \"Rtuk\": { \"WeeklySchedule\": [[true]] } }");

        var loaded = AppConfig.Load();

        Assert.Equal(4, loaded.Encoders.Count);
        Assert.Equal("a.example", loaded.Encoders[0].Host);
        Assert.Equal("Encoder 1", loaded.Encoders[0].Name);
        Assert.Equal(new[] { 1, 2, 3, 4 }, loaded.Encoders.Select(e => e.SlotIndex));
        Assert.Equal(10, loaded.Equalizer.BandGainsDb.Length);
        Assert.Equal(7, loaded.Rtuk.WeeklySchedule.Length);
        Assert.All(loaded.Rtuk.WeeklySchedule, day => Assert.Equal(24, day.Length));
    }
}
