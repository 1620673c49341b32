/*
 * Runs the built installer under mono, its path taken from the test assembly's SetupExe metadata.
 * One test runs a silent install into a given folder and checks that the program, the updater and
 * a self-contained .NET runtime land there, and that an impossible folder gives a nonzero exit
 * code. The other drives the installer's wizard inside a virtual X display and checks it installs
 * into its default folder.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace QuaneNix.Tests;

public class SetupTests
{
    /// <summary>
    /// Single throws unless exactly one SetupExe entry exists, so a missing or doubled entry fails
    /// every test at once.
    /// </summary>
    private static readonly string SetupExe = typeof(SetupTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "SetupExe").Value!;

    [Fact]
    public void SilentInstallPutsTheProgramAndTheUpdaterIntoTheFolder()
    {
        string dir = Path.Combine(Directory.CreateTempSubdirectory("bravania-setup-").FullName, "BRAVANIA Encoder");
        try
        {
            Assert.Equal(0, RunSilentInstall(dir));

            Assert.True(File.Exists(Path.Combine(dir, "QuaneNix.exe")));
            Assert.True(File.Exists(Path.Combine(dir, "QuaneNix.dll")));
            Assert.True(File.Exists(Path.Combine(dir, "BRAVANIA_Guncelle.exe")));
            Assert.True(File.Exists(Path.Combine(dir, "NAudio.Wasapi.dll")));
            // Published self-contained: the .NET runtime comes along
            Assert.True(File.Exists(Path.Combine(dir, "hostfxr.dll")));
            Assert.True(File.Exists(Path.Combine(dir, "PresentationFramework.dll")));

            // A folder that cannot be made (a file stands in its path): the failure reaches the caller (the updater)
            Assert.NotEqual(0, RunSilentInstall(Path.Combine(dir, "QuaneNix.exe", "sub")));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(dir)!, true);
        }
    }

    private static int RunSilentInstall(string dir)
    {
        // ArgumentList passes each argument as-is, so the folder name with its space needs no
        // quoting.
        var psi = new ProcessStartInfo("mono") { UseShellExecute = false };
        foreach (var arg in new[] { SetupExe, "--silent", "--dir", dir }) psi.ArgumentList.Add(arg);
        using var setup = Process.Start(psi)!;
        // A hung installer fails the test after 60 seconds instead of blocking the run.
        Assert.True(setup.WaitForExit(60_000));
        return setup.ExitCode;
    }

    [Fact]
    public void WizardInstallsIntoItsDefaultFolderWhenInstallIsClicked()
    {
        string home = Directory.CreateTempSubdirectory("bravania-wizard-").FullName;
        try
        {
            // The wizard in a virtual X display: click KURULUMU BAŞLAT, wait for the completion message, list the windows
            string script = "mono \"$0\" & " +
                "xdotool mousemove --window $(timeout 30 xdotool search --sync --name 'KURULUMU BA.*LAT$') 90 19 click 1; " +
                "for i in $(seq 100); do xwininfo -root -tree | grep -q 'Kurulumu Tamamland' && break; sleep 0.2; done; " +
                "xwininfo -root -tree; kill $!";
            var psi = new ProcessStartInfo("xvfb-run") { UseShellExecute = false, RedirectStandardOutput = true };
            foreach (var arg in new[] { "-a", "sh", "-c", script, SetupExe }) psi.ArgumentList.Add(arg);
            // HOME and XDG_DATA_HOME point into the temporary folder, so the default install
            // folder becomes data/Programs/BRAVANIA Encoder beneath it.
            psi.Environment["HOME"] = home;
            psi.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");
            using var run = Process.Start(psi)!;
            // Standard output is read to the end before waiting, so a full pipe cannot stall the
            // child.
            string windows = run.StandardOutput.ReadToEnd();
            Assert.True(run.WaitForExit(60_000));

            Assert.Contains("BRAVANIA ENCODER Kurulumu Tamamlandı", windows);
            string dir = Path.Combine(home, "data", "Programs", "BRAVANIA Encoder");
            Assert.True(File.Exists(Path.Combine(dir, "QuaneNix.exe")));
            Assert.True(File.Exists(Path.Combine(dir, "BRAVANIA_Guncelle.exe")));
        }
        finally
        {
            Directory.Delete(home, true);
        }
    }
}
