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

    [AvaloniaFact]
    public async Task SavedCredentialsSignInAgainAndStayTheUsersOwn()
    {
        using var server = new StandIn();
        var prefs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelriNex", "ui.json");
        var before = File.Exists(prefs) ? File.ReadAllText(prefs) : null;
        Ui.Fresh(prefs);
        try
        {
            Ui.PlainFonts();
            var w = new MainWindow();
            w.Show();
            Ui.Box(w, "Company code").Text = "sparkle";
            Ui.Box(w, "Username").Text = "office";
            Ui.Box(w, "Password").Text = "clean-2026";
            Ui.Find<CheckBox>(w, c => c.Content as string == "Save credentials on this computer").IsChecked = true;
            Ui.Click(Ui.Button(w, "Sign in"));
            await Ui.Until(() => Ui.Shows(w, "Log out") && Ui.Shows(w, "Your executive overview"), "the office after sign-in");
            w.Close();
            // The saved password is for this user alone: no one else on the machine reads the file.
            if (!OperatingSystem.IsWindows()) Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(prefs));
            // The next start signs in with the remembered password as it stands in the box.
            var again = new MainWindow();
            again.Show();
            Ui.Click(Ui.Button(again, "Sign in"));
            await Ui.Until(() => Ui.Shows(again, "Log out") && Ui.Shows(again, "Your executive overview"), "the office with the saved password");
            again.Close();
        }
        finally { if (before == null) File.Delete(prefs); else File.WriteAllText(prefs, before); }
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
