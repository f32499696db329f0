/*
 * Runs the main window's background chores against the backend API: emailing appointment
 * reminders, opening a quote email for leads, loading a per-tenant team legend, caching the mail
 * sender identity, fetching client documents and SMS photos, downloading web pictures into a
 * shared cache, and filling the About panel with system figures. Most methods await `_api.Call`
 * with an action name and a parameter dictionary, then read fields through `JsonFields`. Shared
 * state includes the legend fields, `_mailIdentity`, `_smsPhotos` and a static picture cache
 * guarded by `PictureLock`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    private async Task SendReminder(JsonElement job)
    {
        string email = JsonFields.S(job, "email");
        JsonElement resolved = job;
        // When the job carries a positive id, the full appointment is fetched and used for all
        // text fields, but an email already on the job still wins.
        if (JsonFields.I(job, "id") > 0)
        {
            JsonElement one = await _api.Call("appt_get", new() { { "id", JsonFields.I(job, "id") } });
            if (one.TryGetProperty("appointment", out JsonElement appt) && appt.ValueKind == JsonValueKind.Object)
            {
                resolved = appt;
                if (email.Length == 0) email = JsonFields.S(appt, "email");
            }
        }
        // Throws instead of toasting, so the caller must catch this and any API failure.
        if (email.Length == 0) throw new InvalidOperationException("This customer has no email on file.");
        string when = Pretty(JsonFields.S(resolved, "date")) + " at " + JsonFields.S(resolved, "time");
        string body = "Hi " + JsonFields.S(resolved, "name") + ",\n\nYour "
            + (JsonFields.S(resolved, "service").Length > 0 ? JsonFields.S(resolved, "service") : "appointment")
            + " is scheduled for " + when + ".\n";
        // The address line is added only when the appointment has one.
        if (JsonFields.S(resolved, "address").Length > 0) body += JsonFields.S(resolved, "address") + "\n";
        body += "\nWelriNex";
        await _api.Call("mail_send", new() { { "to", email }, { "subject", "Appointment " + when },
            { "body", body } });
        // The popup closes only after `mail_send` returns, so a failed send leaves it open.
        ClosePop();
    }

    private async Task SendQuote(JsonElement lead)
    {
        string email = JsonFields.S(lead, "email"), name = JsonFields.S(lead, "name");
        // `lead_get` is called only when the email is missing, and its name is used only if the
        // passed lead had none.
        if (email.Length == 0)
        {
            JsonElement one = await _api.Call("lead_get", new() { { "id", JsonFields.I(lead, "id") } });
            if (one.TryGetProperty("lead", out JsonElement l))
            {
                email = JsonFields.S(l, "email");
                if (name.Length == 0) name = JsonFields.S(l, "name");
            }
        }
        // A lead without an email ends in a toast and returns quietly, unlike `SendReminder`,
        // which throws.
        if (email.Length == 0) { Toast("This lead has no email address."); return; }
        OpenCompose(email, "Your housekeeping quote", "Hi " + name + ",\n\n");
    }

    // team names + colours for the legend
    private async Task EnsureLegend()
    {
        string tenant = _api.Tenant ?? "";
        // The legend is cached per tenant, compared case-insensitively, so repeat calls for the
        // same tenant skip the API.
        if (_legendReady && string.Equals(_legendTenant, tenant, StringComparison.OrdinalIgnoreCase)) return;
        JsonElement meta = await _api.Call("appt_meta");
        // meta after an await — the user may have switched tenants meanwhile
        if (!string.Equals(_api.Tenant ?? "", tenant, StringComparison.OrdinalIgnoreCase))
        {
            // The tenant changed during the await, so the fetched meta belongs to the old tenant;
            // reset and rerun for the current one.
            _legend.Clear();
            _legendReady = false;
            _legendTenant = "";
            await EnsureLegend();
            return;
        }
        _legend.Clear();
        foreach (JsonElement t in JsonFields.List(meta, "team"))
        {
            string n = JsonFields.S(t, "name");
            if (n.Length == 0) continue;
            string c = JsonFields.S(t, "color");
            // Colours are normalised: "3B82F6" becomes "#3B82F6", while "#FFF" (length 4) falls
            // back to "#7C3AED".
            if (!c.StartsWith('#')) c = "#" + c;
            if (c.Length != 7) c = "#7C3AED";
            _legend.Add((n, c));
        }
        _legendTenant = tenant;
        _legendReady = true;
    }

    // cache the mail sender identity once
    private async Task PrewarmInbox()
    {
        // Once an identity is stored, no further calls are made; errors are swallowed, so an empty
        // identity means the next call tries again.
        if (_mailIdentity.Length > 0) return;
        try
        {
            JsonElement r = await _api.Call("mail_list", new()
            {
                { "folder", "inbox" }, { "q", "" }
            });
            string id = JsonFields.S(r, "identity");
            if (id.Length > 0) _mailIdentity = id;
        }
        catch { }
    }

    private static async Task FadeChrome(Border chrome)
    {
        chrome.Opacity = 0.72;
        for (int step = 1; step <= 4; step++)
        {
            // Opacity rises in four steps of 0.07 (0.79, 0.86, 0.93, 1.0), about 10 ms apart.
            chrome.Opacity = 0.72 + 0.28 * step / 4.0;
            await Task.Delay(10);
        }
        chrome.Opacity = 1.0;
    }

    private async Task<JsonElement> FetchDoc(int id, string source, bool thumb)
    {
        return await _api.Call("client_docs", new()
        {
            { "op", "file" },
            { "id", id },
            { "source", source },
            { "thumb", thumb ? 1 : 0 }
        });
    }

    private static async Task<Bitmap?> LoadPicture(string url)
    {
        if (url.Length == 0) return null;
        // The cache is checked under the lock, but the download runs outside it so other lookups
        // are not blocked meanwhile.
        lock (PictureLock)
        {
            if (PictureCache.TryGetValue(url, out Bitmap? cached)) return cached;
        }
        Bitmap target = new Bitmap(new MemoryStream(await WebPictures.GetByteArrayAsync(url)));
        lock (PictureLock)
        {
            // If another call cached the same URL during the download, its bitmap is returned and
            // this one is discarded.
            if (PictureCache.TryGetValue(url, out Bitmap? raced)) return raced;
            // Above 480 entries, the oldest-inserted URLs are evicted until 320 remain; for
            // example, 481 entries lose 161.
            if (PictureCache.Count > 480)
            {
                while (PictureOrder.Count > 0 && PictureCache.Count > 320)
                    PictureCache.Remove(PictureOrder.Dequeue());
            }
            PictureCache[url] = target;
            PictureOrder.Enqueue(url);
        }
        return target;
    }

    private async Task<byte[]> FetchSmsPhoto(int threadId, int messageId, string key)
    {
        Exception? pending = null;
        // Two attempts with a 350 ms pause after the first failure; the last exception is
        // rethrown.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                JsonElement r = await _api.Call("im_media", new() { { "thread_id", threadId }, { "id", messageId } });
                string data = JsonFields.S(r, "data_base64");
                if (data.Length == 0) throw new InvalidOperationException("This message has no photo.");
                byte[] bytes = Convert.FromBase64String(data);
                // Successful bytes are stored under the caller's key.
                _smsPhotos[key] = bytes;
                return bytes;
            }
            catch (Exception ex)
            {
                pending = ex;
                if (attempt == 0) await Task.Delay(350);
            }
        }
        throw pending ?? new InvalidOperationException("This photo could not be shown.");
    }

    private static async Task FillAbout(TextBlock cpuName, TextBlock cpuLoad, TextBlock ram, StackPanel drives)
    {
        SystemInfoClosure info = new SystemInfoClosure();
        info.cpuName = cpuName;
        info.cpuLoad = cpuLoad;
        info.ram = ram;
        info.drives = drives;
        info.name = ReadCpuName();
        info.cores = Environment.ProcessorCount;
        info.machine = Environment.MachineName;
        info.os = RuntimeInformation.OSDescription;
        (long work, long total, long max) firstSample = SampleCpu();
        await Task.Delay(320);
        info.load = CpuPercent(firstSample, SampleCpu());
        info.mem = ReadMemory();
        info.disks = ReadDrives();
        // The gathered values are applied to the controls by `Refresh` on the UI thread.
        await Dispatcher.UIThread.InvokeAsync(new Action(info.Refresh));
    }
}
