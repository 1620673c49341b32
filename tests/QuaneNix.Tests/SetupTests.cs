using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace QuaneNix.Tests;

public class SetupTests
{
    private static readonly string SetupExe = typeof(SetupTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "SetupExe").Value!;

    [Fact]
    public void SilentInstallPutsTheProgramAndTheUpdaterIntoTheFolder()
    {
        string dir = Path.Combine(Directory.CreateTempSubdirectory("bravania-setup-").FullName, "BRAVANIA Encoder");
        try
        {
            var psi = new ProcessStartInfo("mono") { UseShellExecute = false };
            foreach (var arg in new[] { SetupExe, "--silent", "--dir", dir }) psi.ArgumentList.Add(arg);
            using var setup = Process.Start(psi)!;
            Assert.True(setup.WaitForExit(60_000));
            Assert.Equal(0, setup.ExitCode);

            Assert.True(File.Exists(Path.Combine(dir, "QuaneNix.exe")));
            Assert.True(File.Exists(Path.Combine(dir, "QuaneNix.dll")));
            Assert.True(File.Exists(Path.Combine(dir, "BRAVANIA_Guncelle.exe")));
            Assert.True(File.Exists(Path.Combine(dir, "NAudio.Wasapi.dll")));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(dir)!, true);
        }
    }
}
