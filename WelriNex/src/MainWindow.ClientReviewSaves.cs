/*
 * Runs the window's save and send actions: a forced update check, writing a client record back
 * with selected fields replaced, saving a cold-call note, writing returned file bytes to a
 * user-chosen location, moving one recurring appointment line, and sending the next review email
 * from a queue. Most of these build a string-keyed dictionary and await `_api.Call` with an
 * operation name, then update controls or show a toast. Review sending moves the shared queue
 * position and sent count forward and saves them before reloading, so a failed send leaves the
 * position unchanged and the same client is tried again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace WelriNex;

public partial class MainWindow : Window
{
    // Forces a fresh probe, then either offers the download or reports "up to date".
    private async Task CheckUpdateNow()
    {
        try
        {
            // Sets the last-check time to the earliest possible value before probing.
            _updateCheckedUtc = DateTime.MinValue;
            await ProbeUpdate();
            // A newer version whose URL fails `SafeUpdateUrl` also ends here, so the user sees the
            // up-to-date message.
            if (!_updateNewer || !SafeUpdateUrl(_updateUrl))
            {
                ShowUpToDate();
                return;
            }
            await DownloadAndOffer();   // silent download, then asks
        }
        catch (Exception ex) { Toast(ex.Message); }
    }

    /// <summary>
    /// Sends the whole client record on every save. Each key starts from the stored JSON, sometimes
    /// under a different field name ("first" becomes "first_name"). For example, `over = { ["city"]
    /// = "Reno" }` sends city "Reno" and every other field as stored.
    /// </summary>
    private async Task SaveClientFields(int id, JsonElement client, Dictionary<string, object> over)
    {
        // Values in "over" replace the stored ones; everything else is sent back unchanged.
        object ReadText(string key, string fallback) => over.TryGetValue(key, out var value) ? value : fallback;
        // Both helpers return the override object unchanged, so an override can hold any type
        // whatever the helper's name.
        object ReadFlag(string key, bool fallback) => over.TryGetValue(key, out var value) ? value : fallback;

        var payload = new Dictionary<string, object>
        {
            ["id"] = id,
            ["first_name"] = ReadText("first_name", JsonFields.S(client, "first")),
            ["last_name"] = ReadText("last_name", JsonFields.S(client, "last")),
            ["email"] = ReadText("email", JsonFields.S(client, "email")),
            ["phone"] = ReadText("phone", JsonFields.S(client, "phone")),
            ["phone_type"] = ReadText("phone_type", JsonFields.S(client, "phone_type")),
            ["address"] = ReadText("address", JsonFields.S(client, "address")),
            ["city"] = ReadText("city", JsonFields.S(client, "city")),
            ["state"] = ReadText("state", JsonFields.S(client, "state")),
            ["zip"] = ReadText("zip", JsonFields.S(client, "zip")),
            ["company"] = ReadText("company", JsonFields.S(client, "company")),
            ["type"] = ReadText("type", JsonFields.S(client, "type")),
            ["marketing_source"] = ReadText("marketing_source", JsonFields.S(client, "marketing_source")),
            ["notes"] = ReadText("notes", JsonFields.S(client, "notes")),
            ["access"] = ReadText("access", JsonFields.S(client, "access")),
            ["marketing_notes"] = ReadText("marketing_notes", JsonFields.S(client, "marketing_notes")),
            ["bedrooms"] = ReadText("bedrooms", JsonFields.S(client, "bedrooms")),
            ["bathrooms"] = ReadText("bathrooms", JsonFields.S(client, "bathrooms")),
            ["sqft"] = ReadText("sqft", JsonFields.S(client, "sqft")),
            ["pickup_keys"] = ReadFlag("pickup_keys", JsonFields.B(client, "pickup_keys")),
            ["return_keys"] = ReadFlag("return_keys", JsonFields.B(client, "return_keys")),
            ["bring_keys"] = ReadFlag("bring_keys", JsonFields.B(client, "bring_keys")),
        };
        // Notification flags are sent only when overridden and are omitted otherwise. The `true`
        // fallback is never reached because the key is known to exist.
        if (over.ContainsKey("notify_email"))
            payload["notify_email"] = ReadFlag("notify_email", true);
        if (over.ContainsKey("notify_sms"))
            payload["notify_sms"] = ReadFlag("notify_sms", true);
        if (over.ContainsKey("notify_retention"))
            payload["notify_retention"] = ReadFlag("notify_retention", true);
        await _api.Call("client_save", payload);
    }

    private async Task SaveColdCallNote()
    {
        var ccOpen = _ccOpen;
        // No cold call is open, so there is nothing to attach a note to.
        if (ccOpen == null) return;
        string note = ccOpen.Note.Text?.Trim() ?? "";
        if (note.Length == 0)
        {
            Toast("Type a note first.");
            ccOpen.Note.Focus();
            return;
        }
        var res = await _api.Call("cold_call_note", new Dictionary<string, object> { ["id"] = ccOpen.Id, ["note"] = note });
        // The box is cleared only after the call returns. If the call throws, the typed note stays
        // in place.
        ccOpen.Note.Text = "";
        Toast("Note saved");
        // Notes are repainted from the response when it includes them, and the cold call is
        // re-rendered either way.
        if (res.TryGetProperty("notes", out var notes))
            PaintColdNotes(ccOpen, notes);
        await RenderColdCall(true);
    }

    private async Task SaveDoc(string name, byte[] bytes)
    {
        // An empty byte array shows a toast instead of opening the picker.
        if (bytes.Length == 0)
        {
            Toast("No file came back.");
            return;
        }
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Download",
            SuggestedFileName = name.Length > 0 ? name : "file",
        });
        // A null result means the user closed the picker without choosing a file.
        if (file == null) return;
        // `await using` disposes the stream once the write finishes.
        await using var stream = await file.OpenWriteAsync();
        await stream.WriteAsync(bytes);
        Toast("Saved " + (name.Length > 0 ? name : "file") + ".");
    }

    private async Task MoveRecurLine(RecurLine line, List<(string Id, string Name)> team)
    {
        string dateText = (line.Date.Text ?? "").Trim();
        // Only the four-two-two digit shape is checked. The trimmed text is sent as typed.
        if (!Regex.IsMatch(dateText, @"^\d{4}-\d{2}-\d{2}$"))
            throw new InvalidOperationException("Choose a valid date.");
        // When the end is not after the start, the end becomes start plus 120, capped at 1435. For
        // example, start 600 and end 540 give 720, while start 1400 gives 1435.
        if (line.EndMin <= line.StartMin)
            line.EndMin = Math.Min(line.StartMin + 120, 1435);
        string pname = line.ProvName.Length > 0 ? line.ProvName : "Unassigned";
        string providerId = line.ProvId;
        if (providerId.Length == 0)
            providerId = team.FirstOrDefault(t => t.Name.Equals(pname, StringComparison.OrdinalIgnoreCase)).Id ?? "";
        await _api.Call("appt_recur", new Dictionary<string, object>
        {
            ["op"] = "move",
            ["id"] = line.Id,
            ["date"] = dateText,
            ["start"] = FormatDuration(line.StartMin),
            ["end"] = FormatDuration(line.EndMin),
            ["provider"] = pname,
            ["provider_id"] = providerId,
        });
        // The tag records the new date only after the call succeeds. A throw earlier leaves it as
        // it was.
        line.Date.Tag = dateText;
    }

    private async Task SendReview(TextBox recipientBox, TextBlock err, RevQueue queue, TextBox subject, TextBox body,
        TextBlock doneTitle, TextBlock doneN, Border done)
    {
        // Returns when the shared queue is missing or every id in it has been handled.
        if (_revQ == null || _revQ.I >= _revQ.Ids.Count) return;
        string recipientName = (recipientBox.Text ?? "").Trim();
        err.Foreground = BrushOf("#6D28D9");
        err.Text = "Sending…";
        try
        {
            var res = await _api.Call("review", new Dictionary<string, object>
            {
                ["op"] = "send_one",
                ["client_id"] = queue.Ids[queue.I],
                ["sites"] = queue.Sites,
                ["to"] = recipientBox.Text ?? "",
                ["subject"] = subject.Text ?? "",
                ["text"] = body.Text ?? "",
            });
            // The send fails only when "ok" is false and an error text is present. False with an
            // empty error counts as sent.
            if (!JsonFields.B(res, "ok") && JsonFields.S(res, "error").Length > 0)
                throw new InvalidOperationException(JsonFields.S(res, "error"));
            queue.Sent++;
            queue.I++;
            // The position and count are saved before reloading, so the next call starts from the
            // following client.
            RevQueueSave(queue);
            err.Foreground = BrushOf("#047857");
            err.Text = "Sent to " + (recipientName.Length > 0 ? recipientName : "customer") + " ✓";
            await ReloadReviews();
            if (queue.I >= queue.Ids.Count)
            {
                int sent = queue.Sent;
                // A single send leaves the queue uncleared and just shows the done panel.
                if (queue.Single)
                {
                    if (_revMsg != null) _revMsg.Text = "Review email sent.";
                    doneTitle.Text = "Sent";
                    doneN.Text = "Review email sent successfully.";
                    done.IsVisible = true;
                    return;
                }
                RevQueueClear();
                if (_revMsg != null)
                    _revMsg.Text = "Batch complete — " + sent + " review email" + (sent == 1 ? "" : "s") + " sent.";
                doneTitle.Text = "Batch complete";
                doneN.Text = sent + " review email" + (sent == 1 ? "" : "s") + " sent successfully.";
                done.IsVisible = true;
                return;
            }
            // Pauses briefly so the success message stays visible, then sets the colour back to
            // red before opening the next review.
            await Task.Delay(650);
            err.Foreground = BrushOf("#E11D48");
            await OpenCurrentReview();
        }
        catch (Exception ex)
        {
            // `I` and `Sent` are not advanced on failure, so sending again retries the same
            // client.
            err.Foreground = BrushOf("#E11D48");
            err.Text = ex.Message;
        }
    }
}
