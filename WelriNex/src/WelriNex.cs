using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Win32;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Styling;
using Avalonia.Platform;
using Avalonia.Controls.Shapes;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Layout;
using Path = System.IO.Path;

namespace WelriNex;

// Bottom-right resize grip: a small triangle of slate dots.
internal sealed class ResizeGrip : Grid
{
    public ResizeGrip()
    {
        Width = 18; Height = 18; Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.BottomRightCorner);
        Children.Add(new Border { Background = Brushes.Transparent, Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.BottomRightCorner) });
        var Dot = new SolidColorBrush(Color.Parse("#334155"));
        var Glyph = new Canvas { Width = 18, Height = 18, IsHitTestVisible = false };
        for (int row = 0; row < 3; row++) for (int col = 0; col <= row; col++)
        { var Ell = new Ellipse { Width = 2.4, Height = 2.4, Fill = Dot }; Canvas.SetLeft(Ell, 13 - col * 4.2); Canvas.SetTop(Ell, 5 + row * 4.2); Glyph.Children.Add(Ell); }
        Children.Add(Glyph);
    }
}

// The note behind a self-update: left before replacing the app, so the relaunch
// comes back to the same place, and read once on the next start; geometry only,
// so a stale or corrupt note at worst falls back to the default placement.
internal sealed class UpdateScreenNote
{
    // The window's own placement and the bounds of the screen it was on.
    public int X { get; set; }
    public int Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    public bool Max { get; set; }
    public int SX { get; set; }
    public int SY { get; set; }
    public int SW { get; set; }
    public int SH { get; set; }
    public DateTime Utc { get; set; }

    static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelriNex", "update-screen.json");

    // Called before the window closes, while its size and screen are still known.
    public static void Remember(Avalonia.Controls.Window window)
    {
        try
        {
            var screen = window.Screens?.ScreenFromWindow(window);
            var note = new UpdateScreenNote
            {
                X = window.Position.X, Y = window.Position.Y,
                W = window.Width, H = window.Height,
                Max = window.WindowState == Avalonia.Controls.WindowState.Maximized,
                SX = screen?.Bounds.X ?? 0, SY = screen?.Bounds.Y ?? 0,
                SW = screen?.Bounds.Width ?? 0, SH = screen?.Bounds.Height ?? 0,
                Utc = DateTime.UtcNow
            };
            var P = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(P)!);
            File.WriteAllText(P, JsonSerializer.Serialize(note));
        }
        catch { }
    }

    // Dropped outright when the relaunch does not come up after all.
    public static void Forget()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }

    // Read once per run; a note too old or too small to trust comes back null.
    public static UpdateScreenNote Take()
    {
        try
        {
            var P = FilePath;
            if (!File.Exists(P)) return null;
            var Json = File.ReadAllText(P);
            try { File.Delete(P); } catch { }
            var N = JsonSerializer.Deserialize<UpdateScreenNote>(Json);
            if (N == null || N.W < 200 || N.H < 200) return null;
            if (N.Utc != default && DateTime.UtcNow - N.Utc > TimeSpan.FromMinutes(30)) return null;
            return N;
        }
        catch { return null; }
    }
}

// One day's track: its wrapping border and the spans laid on it.
internal sealed class DayTrack
{
    public Border Wrap { get; set; }
    public List<(double, double)> Spans { get; } = new();
}

// Offline spell checker: a bundled English word list plus one- and two-edit
// nearest-word suggestions ranked by how common the word is.
// Loaded once, on the first word that needs judging.
internal static class Spellbook
{
    private static HashSet<string> _words;
    private static readonly Dictionary<string, int> _rank = new(StringComparer.OrdinalIgnoreCase);

    // Common misspellings with their fixes.
    private static readonly Dictionary<string, string[]> Common = new(StringComparer.OrdinalIgnoreCase)
    {
        ["recieve"] = new[] { "receive" }, ["recieved"] = new[] { "received" },
        ["seperate"] = new[] { "separate" }, ["definately"] = new[] { "definitely" },
        ["occured"] = new[] { "occurred" }, ["occurence"] = new[] { "occurrence" },
        ["untill"] = new[] { "until" }, ["tommorow"] = new[] { "tomorrow" },
        ["tommorrow"] = new[] { "tomorrow" }, ["wich"] = new[] { "which" },
        ["teh"] = new[] { "the" }, ["adress"] = new[] { "address" }, ["addres"] = new[] { "address" },
        ["custumer"] = new[] { "customer" }, ["custmer"] = new[] { "customer" },
        ["apointment"] = new[] { "appointment" }, ["appointement"] = new[] { "appointment" },
        ["invioce"] = new[] { "invoice" }, ["scedule"] = new[] { "schedule" }, ["schedual"] = new[] { "schedule" },
        ["vacume"] = new[] { "vacuum" }, ["bathrom"] = new[] { "bathroom" }, ["kitchin"] = new[] { "kitchen" },
        ["bedrom"] = new[] { "bedroom" }, ["availible"] = new[] { "available" },
        ["gaurantee"] = new[] { "guarantee" }, ["calender"] = new[] { "calendar" },
        ["cancelled"] = new[] { "cancelled", "canceled" }, ["payed"] = new[] { "paid" },
        ["reschedule"] = new[] { "reschedule" }
    };

    private static HashSet<string> Words
    {
        get
        {
            if (_words != null) return _words;
            _words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var asm = typeof(Spellbook).Assembly;
            string name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("words_en.txt", StringComparison.OrdinalIgnoreCase))
                      ?? asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("words10k.txt", StringComparison.OrdinalIgnoreCase));
            if (name != null)
                using (var stream = asm.GetManifestResourceStream(name))
                    if (stream != null)
                        using (var reader = new StreamReader(stream))
                        {
                            int rank = 0;
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                var w = line.Trim().ToLowerInvariant();
                                if (w.Length < 2) continue;
                                if (_words.Add(w)) _rank[w] = rank++;
                            }
                        }
            // WelriNex's own vocabulary, so it never reads as a mistake.
            foreach (var w in new[] { "housekeeping", "appointment", "invoice", "recurring", "assessment",
                "vacuum", "bathroom", "kitchen", "schedule", "customer", "cleaner", "welrinex", "bedroom", "baseboard" })
                if (_words.Add(w)) _rank[w] = _rank.Count;
            return _words;
        }
    }

    public static List<(string Word, string Suggestion)> Check(string text)
    {
        var found = new List<(string, string)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in Regex.Matches(text, @"[A-Za-z][A-Za-z']{2,}"))
        {
            var w = m.Value.Trim('\'');
            if (w.Length < 3 || !seen.Add(w)) continue;
            if (Known(w)) continue;
            found.Add((w, Suggest(w, 1).FirstOrDefault() ?? ""));
            if (found.Count == 12) break;
        }
        return found;
    }

    public static bool Known(string word)
    {
        if (word.Length == 0) return true;
        if (Words.Contains(word)) return true;
        var lo = word.ToLowerInvariant();
        // Plain inflections of a word we know pass without suggestion.
        if (lo.Length > 5 && lo.EndsWith("ing", StringComparison.Ordinal) && Words.Contains(lo[..^3])) return true;
        if (lo.Length > 4 && lo.EndsWith("ly", StringComparison.Ordinal) && Words.Contains(lo[..^2])) return true;
        if (lo.Length > 4 && lo.EndsWith("es", StringComparison.Ordinal) && Words.Contains(lo[..^2])) return true;
        if (lo.Length > 4 && lo.EndsWith("ed", StringComparison.Ordinal) && (Words.Contains(lo[..^2]) || Words.Contains(lo[..^1]))) return true;
        if (lo.Length > 4 && lo.EndsWith("s", StringComparison.Ordinal) && Words.Contains(lo[..^1])) return true;
        return false;
    }

    public static List<string> Suggest(string word, int take = 5)
    {
        var raw = word.Trim('\'');
        if (raw.Length < 3 || Known(raw)) return new List<string>();
        var lower = raw.ToLowerInvariant();
        if (Common.TryGetValue(lower, out var known)) return known.Take(take).Select(w => MatchCase(raw, w)).ToList();

        // One edit away, common words first.
        var bag = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Take_(IEnumerable<string> edits)
        {
            foreach (var e in edits)
                if (Words.Contains(e) && bag.Add(e) && bag.Count >= take * 3) break;
        }
        Take_(Edits(lower));
        // Nothing close at one edit; try two edits from the first few candidates.
        if (bag.Count < take)
        {
            int tried = 0;
            foreach (var near in Edits(lower))
            { if (++tried > 40) break; Take_(Edits(near)); if (bag.Count >= take * 3) break; }
        }

        return bag.OrderBy(w => Dist(lower, w)).ThenBy(w => Rank(w)).ThenBy(w => Math.Abs(w.Length - lower.Length))
                  .Take(take).Select(w => MatchCase(raw, w)).ToList();
    }

    private static IEnumerable<string> Edits(string word)
    {
        const string alpha = "abcdefghijklmnopqrstuvwxyz'";
        for (int i = 0; i <= word.Length; i++)
        {
            string l = word[..i], r = word[i..];
            if (r.Length > 0) yield return l + r[1..];                                  // delete
            if (r.Length > 1) yield return l + r[1] + r[0] + r[2..];                    // transpose
            if (r.Length > 0) foreach (var c in alpha) yield return l + c + r[1..];     // substitute
            foreach (var c in alpha) yield return l + c + r;                            // insert
        }
    }

    private static int Rank(string word) => _rank.TryGetValue(word, out var r) ? r : 100000;

    private static string MatchCase(string sample, string idea)
    {
        if (sample.Length > 1 && sample.All(char.IsUpper)) return idea.ToUpperInvariant();
        if (char.IsUpper(sample[0])) return char.ToUpperInvariant(idea[0]) + idea[1..];
        return idea;
    }

    private static int Dist(string a, string b)
    {
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = char.ToLowerInvariant(a[i - 1]) == char.ToLowerInvariant(b[j - 1]) ? 0 : 1;
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, cur) = (cur, prev);
        }
        return prev[b.Length];
    }
}

// This machine's own preferences: the right panel, notification audio and which
// parts of the sign-in are remembered, so the choices hold across restarts.
internal sealed class UiPrefs
{
    // Saved sign-in; which parts are remembered is the user's own choice.
    public string Tenant { get; set; } = "";
    public string Username { get; set; } = "";
    public bool SaveCompany { get; set; } = true;
    public bool SaveUser { get; set; }
    public bool SavePassword { get; set; }
    // The password as typed; the file holds it as StoredPassword, under the same "Password" key.
    [JsonIgnore] public string Password { get; set; } = "";
    // On Windows sealed with DPAPI to this Windows user; elsewhere as typed, in a file only the user
    // can read (Save). A plain one from an older file reads as it is, and is sealed on the next save.
    [JsonPropertyName("Password")]
    public string StoredPassword
    {
        get => OperatingSystem.IsWindows() && Password.Length > 0 ? Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Password), null, DataProtectionScope.CurrentUser)) : Password;
        set { try { Password = OperatingSystem.IsWindows() && value.Length > 0 ? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser)) : value; } catch { Password = value; } }
    }

    // Whether the right panel is closed away to a slim rail; off by default, which
    // shows the right panel.
    public bool Collapsed { get; set; }

    // Whether notification sounds are muted on this device. Off by default.
    public bool AudioMuted { get; set; }

    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelriNex", "ui.json");

    public static UiPrefs Load()
    {
        try { return JsonSerializer.Deserialize<UiPrefs>(File.ReadAllText(FilePath)) ?? new UiPrefs(); }
        catch { return new UiPrefs(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Off Windows the password is kept as typed, so the file is made the user's own before it is written.
            if (!OperatingSystem.IsWindows()) { File.AppendAllText(FilePath, ""); File.SetUnixFileMode(FilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch { }
    }
}

// Thrown by the API layer with the HTTP status and a user-facing message, so a
// revoked login can be told apart from a transient outage.
public sealed class MvAuthException : Exception
{
    public int Status { get; }
    public MvAuthException(int status, string message) : base(message) { Status = status; }
}
