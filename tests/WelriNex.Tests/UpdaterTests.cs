using System.Diagnostics;
using Xunit;

namespace WelriNex.Tests;

// The updater (Updater/) run as its own process, the way the app starts it.
public class UpdaterTests
{
    static (int Code, string Dir) Run(byte[] newBuild)
    {
        var dir = Directory.CreateTempSubdirectory("mw-upd-").FullName;
        File.WriteAllBytes(Path.Combine(dir, "WelriNex.exe"), "MZold"u8.ToArray());
        var source = Path.Combine(dir, "download.bin");
        File.WriteAllBytes(source, newBuild);
        var updater = Path.Combine(AppContext.BaseDirectory, "mw_updater.dll");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var a in new[] { updater, "--pid", "0", "--source", source, "--dest", Path.Combine(dir, "WelriNex.exe") })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        p.StandardInput.Close();
        p.StandardError.ReadToEnd();
        Assert.True(p.WaitForExit(60000));
        return (p.ExitCode, dir);
    }

    [Fact]
    public void NewBuildReplacesTheProgram()
    {
        var build = new byte[5_000_000];
        build[0] = (byte)'M';
        build[1] = (byte)'Z';
        build[^1] = 7;
        var (code, dir) = Run(build);
        Assert.Equal(0, code);
        Assert.Equal(build, File.ReadAllBytes(Path.Combine(dir, "WelriNex.exe")));
        Assert.False(File.Exists(Path.Combine(dir, "download.bin")));
    }

    [Theory]
    [InlineData(1000, true)]      // too short for a build
    [InlineData(5_000_000, false)] // large enough, but no "MZ" header
    public void BadDownloadLeavesTheOldProgram(int size, bool mz)
    {
        var build = new byte[size];
        if (mz) { build[0] = (byte)'M'; build[1] = (byte)'Z'; }
        var (code, dir) = Run(build);
        Assert.Equal(1, code);
        Assert.Equal("MZold"u8.ToArray(), File.ReadAllBytes(Path.Combine(dir, "WelriNex.exe")));
    }
}
