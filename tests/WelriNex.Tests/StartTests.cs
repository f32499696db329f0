using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace WelriNex.Tests;

// The start: the window opens on the sign-in screen, signs in against the stand-in, shows the
// office, and signs out again.
[Collection("server")]
public class StartTests
{
    [AvaloniaFact]
    public async Task SignInShowsTheOfficeAndSignOutReturnsToSignIn()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        Ui.Click(Ui.Button(w, "Log out"));
        await Ui.Until(() => Ui.Shows(w, "Signed out."), "the sign-in screen after sign-out");
        w.Close();
    }

    [AvaloniaFact]
    public async Task WrongPasswordShowsTheServersRefusal()
    {
        using var server = new StandIn();
        var w = Ui.SignIn("wrong");
        await Ui.Until(() => Ui.Shows(w, "Wrong username or password."), "the refusal on the sign-in screen");
        Assert.True(Ui.Shows(w, "Sign in"));
        w.Close();
    }

    [Fact]
    public void TreeSelfTestPrintsTreeOk()
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WelriNex.dll"));
        psi.Environment["MW_TREE_TEST"] = "1";
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit(60000);
        Assert.Equal(0, p.ExitCode);
        Assert.Contains("tree-ok", output);
    }
}
