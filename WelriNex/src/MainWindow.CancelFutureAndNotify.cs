using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Avalonia.Controls.Window
{
    private async Task OfferCancelFuture(int apptId)
    {
        JsonElement fr;
        try
        {
            fr = await _api.Call("appt_future", new Dictionary<string, object?>
                { ["op"] = "list", ["id"] = apptId });
        } catch { return; }
        int count = JsonFields.I(fr, "count");
        // The prompt depends on the server's count, not on the number of items.
        if (count < 1) return;
        string cname = JsonFields.S(fr, "client_name");
        // For example, a client named Ann gives " (Ann)".
        string who = cname.Length > 0 ? " (" + cname + ")" : "";
        string pick = await AskChoice("Other future appointments",
            "There are other future appointments for this client" + who
            + ". Would you like to see a list and cancel additional appointments for this client?\n\n" +
            count + (count == 1 ? " upcoming appointment found." : " upcoming appointments found."),
            ("yes", "Yes, show list", "#DC2626"), ("no", "No, just this one", "#64748B"));
        if (pick != "yes") return;
        var items = JsonFields.List(fr, "items");
        var boxes = new List<(string, CheckBox cb)>();
        var panel = new StackPanel { Spacing = 4 };
        foreach (var it in items)
        {
            string when = Pretty(JsonFields.S(it, "date"));
            string t0 = JsonFields.S(it, "start");
            // The end time, joined with a dash, is added only when present.
            if (JsonFields.S(it, "end").Length > 0) t0 += " – " + JsonFields.S(it, "end");
            string line = when + "   " + t0 + "   " + JsonFields.S(it, "service") + "   " + JsonFields.S(it, "status");
            // Every visit starts checked, so "Cancel selected" cancels them all unless some are
            // unticked.
            var cb = new CheckBox { Content = line, IsChecked = true, Foreground = BrushOf("#111827") };
            boxes.Add((JsonFields.S(it, "id"), cb));
            panel.Children.Add(cb);
        }
        var note = new TextBlock { Foreground = BrushOf("#9F1239"), TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var go = new Button { Content = new TextBlock { Text = "Cancel selected", Foreground = Brushes.White, FontWeight = FontWeight.Bold } };
        go.Background = BrushOf("#DC2626");
        go.BorderThickness = new Thickness(0);
        go.CornerRadius = new CornerRadius(8);
        go.Padding = new Thickness(12, 8);
        go.Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand);
        var skip = new Button { Content = "Keep them" };
        skip.Padding = new Thickness(12, 8);
        skip.CornerRadius = new CornerRadius(8);
        var win = new Avalonia.Controls.Window { Title = "Other future appointments", Width = 640, Height = 480, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White };
        skip.Click += delegate { win.Close(); };
        go.Click += async delegate
        {
            var sel = new List<string>();
            foreach (var b in boxes)
                if (b.cb.IsChecked == true) sel.Add(b.Item1);
            // With nothing selected, no request is sent and the window stays open.
            if (sel.Count == 0) { note.Text = "Check at least one to cancel."; note.IsVisible = true; return; }
            // Both buttons are disabled so the request can't be sent twice or the window closed
            // while it runs.
            go.IsEnabled = false; skip.IsEnabled = false;
            note.Text = "Cancelling " + sel.Count + " visit(s)...";
            note.Foreground = Brushes.White; note.IsVisible = true;
            var arr = new List<object?>();
            foreach (var s in sel) arr.Add(s);
            JsonElement r;
            try
            {
                r = await _api.Call("appt_future", new Dictionary<string, object?>
                    { ["op"] = "cancel_list", ["ids"] = arr });
            }
            catch
            {
                go.IsEnabled = true; skip.IsEnabled = true;
                note.Text = "Could not cancel the selected visits. Please try again.";
                note.Foreground = BrushOf("#9F1239"); note.IsVisible = true;
                return;
            }
            win.Close();
            // This shows the count the server reports, which can differ from the number selected.
            Toast("Cancelled " + JsonFields.I(r, "count") + " visit(s).");
        };
        var content = new DockPanel { LastChildFill = true, Margin = new Thickness(14) };
        win.Content = content;
        // The docked bars must be added before the ScrollViewer, because LastChildFill stretches
        // the last child added over the remaining space.
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 10, 0, 0), Children = { skip, go } };
        DockPanel.SetDock(buttons, Dock.Bottom);
        content.Children.Add(buttons);
        var header = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 8), Children = { new TextBlock { Text = "Cancel more visits" + (cname.Length > 0 ? " for " + cname : ""), FontSize = 16, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A") }, new TextBlock { Text = "Checked visits will be marked Cancelled. This visit is already cancelled.", Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap, FontSize = 12 }, note } };
        DockPanel.SetDock(header, Dock.Top);
        content.Children.Add(header);
        content.Children.Add(new ScrollViewer { Content = panel });
        await PopDialog(win);
    }

    // A dialog button in one of the app's button classes ("solid", "quiet").
    static Button Btn(string text, string cls)
    {
        var b = new Button { Content = text };
        b.Classes.Add(cls);
        return b;
    }

    // Asks whether to tell the customer and the provider about a changed appointment.
    private async Task AskNotifyForChange(int id, string providerId, string name, string oldWhen, string newWhen, JsonElement job)
    {
        JsonElement opts;
        try { opts = await _api.Call("appt_notify_opts",
                new Dictionary<string, object?> { ["id"] = id, ["provider_id"] = providerId,
                    ["email"] = JsonFields.S(job, "email"), ["phone"] = JsonFields.S(job, "phone") }); }
        catch { opts = default; }
        // The dialog's state and its toggles, clear and send live on NotifyDialog (MainWindow.RescheduleNotifyAndChecklists.cs).
        var dlg = new NotifyDialog { Owner = this, opts = opts, Id = id, providerId = providerId, name = name, oldWhen = oldWhen, newWhen = newWhen };
        CheckBox custEmail = dlg.custEmail = dlg.CreateToggle("cust_email", "Email", out TextBlock ce);
        CheckBox custSms = dlg.custSms = dlg.CreateToggle("cust_sms", "Text", out TextBlock cs);
        CheckBox provEmail = dlg.provEmail = dlg.CreateToggle("prov_email", "Email", out TextBlock pe);
        CheckBox provSms = dlg.provSms = dlg.CreateToggle("prov_sms", "Text", out TextBlock ps);
        // If no provider name is read, the card is labelled "Unassigned".
        string provName = JsonFields.S(opts, "provider").Length > 0 ? JsonFields.S(opts, "provider") : "Unassigned";
        var note = new TextBlock { Foreground = BrushOf("#9F1239"), TextWrapping = TextWrapping.Wrap, IsVisible = false };
        Button go = Btn("Continue", "solid");
        Button skip = Btn("Don't notify", "quiet");
        dlg.note = note; dlg.skip = skip; dlg.SubmitButton = go;
        ArmPress(skip, delegate { dlg.CloseDialog(); });
        ArmPress(go, delegate { dlg.Send(); });
        ShowSheet(new StackPanel { Spacing = 8, Width = 460, Children = {
            new TextBlock { Text = "Notify about this change?", FontSize = 18, FontWeight = FontWeight.Bold,
                Foreground = BrushOf("#6D28D9") },
            new TextBlock { Text = name + "  ·  " + newWhen, Foreground = BrushOf("#374151"),
                TextWrapping = TextWrapping.Wrap },
            CreateContactCard("Customer", name, custEmail, ce, custSms, cs),
            CreateContactCard("Provider", provName, provEmail, pe, provSms, ps),
            note,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { skip, go } }
        } }, 520, true);
    }

    private async Task OpenRowDetail(string name, int id, string[] row)
    {
        // These three lists share the invoice view; only collections passes true.
        bool money = name == "accounting" || name == "collections" || name == "payments";
        // Rows without a positive id fall through to the generic card.
        if (money && id > 0)
        {
            JsonElement inv = await _api.Call("invoice_open", new Dictionary<string, object?> { ["id"] = id });
            PaintInvoice(inv, name == "collections");
            return;
        }
        if (name == "workorders" && id > 0)
        {
            // The work order id is stored before the desk renders, and the back target is the
            // screen list.
            _billWo = id;
            ArmWorkBack("screen", 0, "");
            await RenderWorkOrderDesk();
            return;
        }
        if (name == "bookings" && id > 0)
        {
            OpenBookingDecide(id, row);
            return;
        }
        if (name == "help" && row.Length > 1)
        {
            JsonElement h = await _api.Call("detail", new Dictionary<string, object?> { ["kind"] = "help", ["title"] = row[1] });
            ShowCard(JsonFields.S(h, "title").Length > 0 ? JsonFields.S(h, "title") : row[1],
                new TextBlock { Text = JsonFields.S(h, "body"), TextWrapping = TextWrapping.Wrap, FontSize = 14 }, 480, false);
            return;
        }
        if (name == "reviews")
        {
            // The email is the first cell containing '@'; without one, only a toast is shown.
            string email = row.FirstOrDefault(s => s.Contains('@')) ?? "";
            // A row with one cell produces the greeting "Hi there,".
            string who = row.Length > 1 ? row[1] : "there";
            if (email.Length == 0) { Toast("No email on that request."); return; }
            OpenCompose(email, "A quick favor?",
                "Hi " + who + ",\n\nIf you have a minute, a public review helps other families find us.\n\nThank you,\n" + _companyName + "\n", 0);
            return;
        }
        if (name == "sms")
        {
            string phone = row.Length > 1 ? row[1] : "";
            OpenSmsComposer(phone);
            return;
        }
        // Staff rows without an email in the third cell fall through to the generic card.
        if (name == "staff" && row.Length > 2 && row[2].Contains('@'))
        {
            OpenCompose(row[2], "Hello from " + _companyName, "Hi " + row[0] + ",\n\n", 0);
            return;
        }
        if (name == "estimates")
        {
            ShowCard(row.Length != 0 ? "Estimate " + row[0] : "Estimate", Lines(Pair(row)), 480, false);
            return;
        }
        // An empty row gets the title "Detail".
        ShowCard(row.Length != 0 ? row[0] : "Detail", Lines(Pair(row)), 480, false);
    }

    private async Task PullLive()
    {
        // The flag stops overlapping pulls. With an empty token, nothing is requested.
        if (_livePulling || _api.Token.Length == 0) return;
        _livePulling = true;
        try
        {
            // Any failure is swallowed and the result is discarded. The finally block always
            // clears the flag.
            try { await _api.Call("live", null); }
            catch { }
        }
        finally { _livePulling = false; }
    }

    private async Task OpenEstimateForJob(JsonElement job)
    {
        string cid = JsonFields.S(job, "client_id");
        // A client_id of "0" counts as no customer.
        if (cid.Length == 0 || cid == "0") { Toast("This appointment has no customer yet."); return; }
        // The screen to return to after the estimate is remembered, defaulting to appointments.
        _estBackScreen = _screen.Length > 0 ? _screen : "appointments";
        // Each value goes through JsonSerializer.Serialize so quotes or backslashes in the name
        // are escaped, and the id stays a JSON string. For example, client_id "42" and name Ann
        // give {"id":"42","name":"Ann"}.
        string json = "{\"id\":" + JsonSerializer.Serialize(cid) + ",\"name\":" + JsonSerializer.Serialize(JsonFields.S(job, "name")) + "}";
        using JsonDocument doc = JsonDocument.Parse(json);
        // Clone gives an element that no longer depends on doc, which the using declaration
        // disposes when this method ends.
        await OpenEstimateForClient(doc.RootElement.Clone());
    }
}
