/*
 * Plays sounds and speech for incoming notifications on Windows. Consider keeps a bounded set of
 * notification ids. Its first call only records them, and later calls pick out newly seen unread
 * items, play the chime and speak a phrase built by Phrase and Nice from the first of those items.
 * Ding and Tick play WAV tones that Tone builds in memory, cached and passed to winmm's PlaySound.
 * Speak runs a hidden PowerShell that reads the phrase from a temp file. Muted silences all of it,
 * and any sound failure is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace WelriNex;

internal static class MvAudio
{
    /// <summary>
    /// Ids already met, capped at 400 by dropping the oldest after each Consider; a dropped id
    /// would count as new again if it came back.
    /// </summary>
    private static readonly HashSet<string> Seen = new();
    // The ids in Seen in the order they were first seen, so the oldest is the one let go (a HashSet
    // reuses freed slots, so its own order is not the order of arrival).
    private static readonly Queue<string> SeenOrder = new();
    /// <summary>
    /// False until the first Consider finishes; while it is false, items are only recorded.
    /// </summary>
    private static bool _primed;
    private static byte[]? _ding;
    private static byte[]? _tick;
    /// <summary>
    /// The PowerShell process of the last phrase, checked so that only one speaks at a time.
    /// </summary>
    private static Process? _voice;

    [DllImport("winmm.dll", SetLastError = true)]
    private static extern bool PlaySound(byte[]? pszSound, IntPtr hmod, uint fdwSound);

    public static bool Muted { get; set; }

    // Call with every fetched notification list. The first ever call only records
    // what exists, so opening the app never pings for old items.
    public static void Consider(IEnumerable<JsonElement> items)
    {
        List<JsonElement> fresh;
        // Guards Seen, SeenOrder and _primed together; the sounds play only after the lock is
        // released.
        lock (Seen)
        {
            bool primedNow = !_primed;
            fresh = new List<JsonElement>();
            foreach (var n in items)
            {
                string key = JsonFields.S(n, "id");
                // Ids may arrive as strings or numbers, and a numeric id is used as its text; an
                // empty id or one of 0 is skipped below.
                if (key.Length == 0) key = JsonFields.I(n, "id").ToString();
                if (key.Length == 0 || key == "0") continue;
                bool isNew = Seen.Add(key);
                if (isNew) SeenOrder.Enqueue(key);
                // Unread only when is_read reads as neither a nonzero number nor true.
                bool unread = JsonFields.I(n, "is_read") == 0 && !JsonFields.B(n, "is_read");
                // An item is announced only if its id is new to Seen, it is unread, and this is
                // not the priming call.
                if (isNew && unread && !primedNow) fresh.Add(n);
            }
            while (Seen.Count > 400) Seen.Remove(SeenOrder.Dequeue());
            _primed = true;
        }

        // Muted is checked after the loop, so ids are still recorded while muted and are not
        // announced later on unmute.
        if (fresh.Count == 0 || Muted) return;

        Ding();
        // Only the first fresh item is spoken; several new items still give one chime and one
        // phrase.
        string phrase = Phrase(fresh[0]);
        if (phrase.Length > 0) Speak(phrase);
    }

    public static void Ding()
    {
        if (Muted || !OperatingSystem.IsWindows()) return;
        try
        {
            // Three rising notes; each second value times 22050 is the sample count, so 0.14, 0.16
            // and 0.20 give 3087, 3528 and 4410 samples.
            _ding ??= Tone((784, 0.14), (1046, 0.16), (1318, 0.20));
            // SND_MEMORY | SND_ASYNC | SND_NODEFAULT
            PlaySound(_ding, IntPtr.Zero, 0x0000_0004 | 0x0000_0001 | 0x0000_0002);
        }
        catch { }
    }

    // One short high note for a press (the weather strip's day tiles), quieter than the chime.
    public static void Tick()
    {
        if (Muted || !OperatingSystem.IsWindows()) return;
        try
        {
            _tick ??= Tone((1318, 0.03));
            PlaySound(_tick, IntPtr.Zero, 0x0000_0004 | 0x0000_0001 | 0x0000_0002);
        }
        catch { }
    }

    public static void Speak(string phrase)
    {
        if (Muted || !OperatingSystem.IsWindows()) return;
        phrase = phrase.Replace("\r", " ").Replace("\n", " ").Trim();
        if (phrase.Length == 0) return;
        // Long text is cut to its first 180 characters before it is written out.
        if (phrase.Length > 180) phrase = phrase[..180];
        try
        {
            // One voice at a time - a phrase arriving while one still speaks is dropped.
            if (_voice != null && !_voice.HasExited) return;
            // The phrase travels through a file rather than the command line, so its quotes and
            // symbols need no escaping; each call overwrites the same file.
            string file = Path.Combine(Path.GetTempPath(), "mv-say.txt");
            File.WriteAllText(file, phrase);
            // The path sits inside a single-quoted PowerShell string, where a quote must be
            // written doubled.
            string script = "Add-Type -AssemblyName System.Speech; $s=New-Object System.Speech.Synthesis.SpeechSynthesizer; $s.Rate=-1; $s.Speak((Get-Content -Raw -LiteralPath '" + file.Replace("'", "''") + "'))";
            var psi = new ProcessStartInfo("powershell", "-NoProfile -WindowStyle Hidden -Command \"" + script + "\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };
            // Kept so the next Speak can tell whether this voice is still running.
            _voice = Process.Start(psi);
        }
        catch { }
    }

    /// <summary>
    /// Checks run in order and the first match wins, so a booking_req type says Existing customer
    /// before the broader booking test; anything unmatched falls back to the title or to nothing.
    /// </summary>
    private static string Phrase(JsonElement n)
    {
        string type = JsonFields.S(n, "type").ToLowerInvariant();
        string title = JsonFields.S(n, "title");
        string body = JsonFields.S(n, "body");
        string blob = (type + " " + title + " " + body).ToLowerInvariant();
        string name = Nice(title, body);
        if (type == "quote_web" || type == "quote" || blob.Contains("website quote") || blob.Contains("quote request"))
            return name.Length > 0 ? "New website quote request from " + name : "New website quote request";
        if (type == "gift_card" || blob.Contains("gift card"))
            return "Gift card purchased" + (name.Length > 0 ? " from " + name : "");
        if (type == "booking_portal" || type == "portal" || blob.Contains("portal request"))
            return "Portal request received" + (name.Length > 0 ? " from " + name : "");
        if (type == "invoice_paid" || blob.Contains("paid their invoice"))
            return name.Length > 0 ? name + " paid their invoice" : "A customer paid their invoice";
        if (type == "booking_req" || blob.Contains("existing customer"))
            return "Existing customer " + (name.Length > 0 ? name : "customer") + " requested a booking";
        if (type.Contains("book") || blob.Contains("booking"))
            return "New Appointment booking received" + (name.Length > 0 ? " from " + name : "");
        return title.Length > 0 ? title : "";
    }

    private static string Nice(string title, string body)
    {
        string line = title.Trim();
        int at = body.IndexOf("Name:", StringComparison.OrdinalIgnoreCase);
        if (at >= 0)
        {
            // The text after Name:, up to the end of that line, replaces the title when it is not
            // empty.
            string rest = body[(at + 5)..].Trim().Split('\n')[0].Trim();
            if (rest.Length > 0) line = rest;
        }
        // Strips a leading label such as website quote, along with any following dashes or colon,
        // ignoring case.
        line = System.Text.RegularExpressions.Regex.Replace(line,
            "^(website quote|new cleaning inquiry from|new booking request|existing customer booking req)\\s*[—\\-–:]*\\s*",
            "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Anything after a middle dot is dropped, and the result is then capped at 48 characters.
        line = line.Split('·')[0].Trim();
        if (line.Length > 48) line = line[..48].Trim();
        return line;
    }

    // The notes as a WAV (the chime is three soft notes, built once and cached).
    private static byte[] Tone(params (double hz, double ms)[] notes)
    {
        var samples = new List<short>();
        const int rate = 22050;
        foreach (var note in notes)
        {
            int count = (int)(rate * note.ms);
            for (int i = 0; i < count; i++)
            {
                double t = (double)i / count;
                // Half a sine across the note: zero at both ends and full at the middle, so each
                // note fades in and out.
                double env = Math.Sin(Math.PI * t);
                // Peaks at 0.35 of full scale, about 11468 of 32767.
                double v = Math.Sin(2 * Math.PI * note.hz * i / rate) * env * 0.35;
                samples.Add((short)(v * 32767));
            }
        }
        // A WAV container around the PCM.
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        // Mono 16-bit audio takes two bytes per sample, so the chime's 11025 samples make 22050
        // data bytes.
        int dataLen = samples.Count * 2;
        bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts everything after this field: the 36 remaining header bytes plus the
        // data.
        bw.Write(36 + dataLen);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        bw.Write(16);
        bw.Write((short)1);
        bw.Write((short)1);
        bw.Write(rate);
        // The byte rate is the sample rate times 2 bytes per frame, 44100; the next fields are
        // block align 2 and 16 bits per sample.
        bw.Write(rate * 2);
        bw.Write((short)2);
        bw.Write((short)16);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        bw.Write(dataLen);
        foreach (short s in samples) bw.Write(s);
        return ms.ToArray();
    }
}
