/*
 * Tests RtukRecorderService against a temporary archive folder. Config builds an enabled setup
 * whose weekly schedule is either left at its defaults or cleared to no hours. FeedOneSecond
 * pushes one second of a 440 Hz stereo tone. The tests check the dated folder and file names of a
 * scheduled hour and the MP3 that is written, the waiting state of an unscheduled hour, and
 * retention deleting older files.
 */
using QuaneNix.Audio;
using QuaneNix.Models;
using Xunit;

namespace QuaneNix.Tests;

[Collection("BASS")] // BASS_Free of a disposed engine frees every handle
public class RtukRecorderTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("rtuk-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private RtukRecordConfig Config(bool scheduledNow, int retentionDays = 0)
    {
        var config = new RtukRecordConfig { Enabled = true, OutputFolder = _folder, RetentionDays = retentionDays };
        if (!scheduledNow)
        {
            // Clears every hour of every day, so the current hour is never scheduled.
            foreach (var day in config.WeeklySchedule) Array.Fill(day, false);
        }
        return config;
    }

    private static void FeedOneSecond(RtukRecorderService recorder)
    {
        // 48000 stereo frames are stored interleaved, so the buffer holds 96000 floats.
        var buffer = new float[48000 * 2];
        for (int i = 0; i < 48000; i++) buffer[i * 2] = buffer[i * 2 + 1] = 0.3f * (float)Math.Sin(2 * Math.PI * 440 * i / 48000);
        recorder.FeedAudio(buffer, 48000, 48000);
    }

    [Fact]
    public void ScheduledHourIsRecordedAsMp3InADatedSubfolder()
    {
        var start = DateTime.Now;
        using var recorder = new RtukRecorderService(Config(scheduledNow: true));
        recorder.CheckScheduleAndRotate();

        Assert.True(recorder.IsRecording, recorder.StatusText);
        string expectedFolder = Path.Combine(_folder, $"{start:yyyy-MM-dd}_{RtukRecordConfig.GetTurkishDayName(start.DayOfWeek)}");
        Assert.Equal(expectedFolder, Path.GetDirectoryName(recorder.CurrentFilePath));
        // The end hour wraps with % 24, so a recording started at 23:xx is named
        // "Saat_23-00_00-00".
        Assert.Equal($"{start:yyyy-MM-dd}_Saat_{start.Hour:D2}-00_{(start.Hour + 1) % 24:D2}-00.mp3", Path.GetFileName(recorder.CurrentFilePath));

        string path = recorder.CurrentFilePath;
        FeedOneSecond(recorder);
        long afterOneSecond = new FileInfo(path).Length;
        FeedOneSecond(recorder);
        FeedOneSecond(recorder);
        // Two more seconds of audio must make the open file grow.
        Assert.True(new FileInfo(path).Length > afterOneSecond);

        recorder.Dispose();
        Assert.False(recorder.IsRecording);
        var head = File.ReadAllBytes(path);
        // Three seconds at 64 kbps is 3 × 64000 / 8 = 24000 bytes, and 90% of that, 21600 bytes,
        // is the lower bound.
        Assert.True(head.Length > 3 * 64000 / 8 * 9 / 10, $"{head.Length} bytes for 3 s at 64 kbps");
        Assert.Equal(0xFF, head[0]);
        // The file must start with an MPEG audio frame sync: 0xFF, then the top three bits of the
        // next byte set.
        Assert.Equal(0xE0, head[1] & 0xE0);
    }

    [Fact]
    public void UnscheduledHourRecordsNothingAndSaysItIsWaiting()
    {
        using var recorder = new RtukRecorderService(Config(scheduledNow: false));
        recorder.CheckScheduleAndRotate();
        FeedOneSecond(recorder);

        Assert.False(recorder.IsRecording);
        Assert.StartsWith("Zamanlayıcı Beklemede", recorder.StatusText);
        // Nothing, not even a dated folder, may be created for an unscheduled hour.
        Assert.Empty(Directory.GetFileSystemEntries(_folder));
    }

    [Fact]
    public void RetentionRemovesArchivesOlderThanItsDays()
    {
        // An old folder laid out the way the recorder names its own, so retention finds it.
        string oldDay = Directory.CreateDirectory(Path.Combine(_folder, "2020-01-06_Pazartesi")).FullName;
        string oldFile = Path.Combine(oldDay, "2020-01-06_Saat_10-00_11-00.mp3");
        string recentFile = Path.Combine(oldDay, "2020-01-06_Saat_11-00_12-00.mp3");
        File.WriteAllBytes(oldFile, new byte[2048]);
        File.WriteAllBytes(recentFile, new byte[2048]);
        File.SetLastWriteTime(oldFile, DateTime.Now.AddDays(-3));
        // With RetentionDays 2, the file changed 3 days ago must go, while the one changed 12
        // hours ago stays.
        File.SetLastWriteTime(recentFile, DateTime.Now.AddHours(-12));

        using var recorder = new RtukRecorderService(Config(scheduledNow: true, retentionDays: 2));
        recorder.CheckScheduleAndRotate();

        Assert.False(File.Exists(oldFile));
        Assert.True(File.Exists(recentFile));
        Assert.True(File.Exists(recorder.CurrentFilePath));
    }
}
