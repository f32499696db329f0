using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Net.Http;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Data.Core.Plugins;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Logging;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using HarmonyLib;
using Avalonia.Collections;
using Avalonia.VisualTree;

namespace WelriNex;

/// <summary>
/// Signup returns straight into the app. After Stripe the browser holds a handoff code,
/// and when the app is installed the Windows protocol handler switches us here instead.
/// The code is redeemed for the login the site minted, and we sign straight in.
/// </summary>
public static class SignupReturn
{
    /// <summary>
    /// A Creds whose three fields are all empty is the failure signal that listeners receive.
    /// </summary>
    public sealed record Creds(string Email, string Password, string Tenant);

    public static event Action<Creds>? Arrived;
    /// <summary>
    /// Set only after a successful redeem, and never cleared in this class.
    /// </summary>
    public static Creds? Pending { get; set; }

    /// <summary>Called when a welrinex:// link arrives.</summary>
    public static void Accept(string url)
    {
        // Input that is blank, not absolute or of another scheme returns with no event at all,
        // unlike a short code.
        if (string.IsNullOrWhiteSpace(url)) return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        if (!string.Equals(uri.Scheme, "welrinex", StringComparison.OrdinalIgnoreCase)) return;

        // welrinex://done?code=...
        string code = "";
        foreach (var kv in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = kv.IndexOf('=');
            // The key is the text before the first '=' and is unescaped, and the first "code" key
            // wins, so "?x=1&CODE=ab%2Bc" yields "ab+c".
            string key = Uri.UnescapeDataString(eq < 0 ? kv : kv[..eq]);
            if (!string.Equals(key, "code", StringComparison.OrdinalIgnoreCase)) continue;
            code = Uri.UnescapeDataString(eq < 0 ? "" : kv[(eq + 1)..]);
            break;
        }
        // Codes under 16 characters fail at once without a network call.
        if (code.Length < 16) { Dispatcher.UIThread.Post(() => Arrived?.Invoke(new Creds("", "", ""))); return; }
        // The task is not awaited, and Redeem catches its own errors.
        _ = Redeem(code);
    }

    private static async Task Redeem(string code)
    {
        try
        {
            // A timeout after 15 seconds ends up in the catch below as a failure.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            string body = await http.GetStringAsync(MvApi.Base + "signup_handoff.php?code=" + Uri.EscapeDataString(code));
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A reply without "ok": true posts the empty failure record to listeners.
            if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            {
                // Missing or null fields become empty strings.
                var creds = new Creds(
                    root.TryGetProperty("email", out var em) ? em.GetString() ?? "" : "",
                    root.TryGetProperty("password", out var pw) ? pw.GetString() ?? "" : "",
                    root.TryGetProperty("tenant", out var tn) ? tn.GetString() ?? "" : "");
                Pending = creds;
                Dispatcher.UIThread.Post(() => Arrived?.Invoke(creds));
            }
            else
            {
                Dispatcher.UIThread.Post(() => Arrived?.Invoke(new Creds("", "", "")));
            }
        }
        catch { Dispatcher.UIThread.Post(() => Arrived?.Invoke(new Creds("", "", ""))); }
    }
}
