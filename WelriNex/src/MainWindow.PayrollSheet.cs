using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Text.Json;

namespace WelriNex;

public partial class MainWindow : Window
{
    // The sign-in role; the users editor offers "user" and "admin".
    internal bool OfficeAdmin() => string.Equals(_userRole, "admin", StringComparison.OrdinalIgnoreCase);

    private async Task PayrollSheet(int id)
    {
        // Ids below 1 return without calling the server or showing a sheet.
        if (id < 1) return;
        JsonElement r = await _api.Call("payroll", new() { ["op"] = "get", ["id"] = id });
        var run = r.GetProperty("run");
        string status = JsonFields.S(run, "status");
        // Status matches ignore case; any status other than draft or approved gets no office
        // actions, only Print.
        bool draft = status.Equals("draft", StringComparison.OrdinalIgnoreCase);
        bool approved = status.Equals("approved", StringComparison.OrdinalIgnoreCase);
        var body = new StackPanel { Spacing = 8 };
        // Header card: the period, totals and the office actions for this run's status.
        body.Children.Add(new TextBlock
        {
            Text = JsonFields.S(run, "from_label") + " – " + JsonFields.S(run, "to_label") + "   ·   " + status,
            FontWeight = FontWeight.Bold, FontSize = 16,
        });
        body.Children.Add(new TextBlock
        {
            Text = JsonFields.S(run, "hours_label") + " across " + JsonFields.I(run, "people") + " people. Total " + Money(JsonFields.D(run, "total")),
            FontSize = 12, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap,
        });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (draft && OfficeAdmin())
        {
            actions.Children.Add(DeskBtn("Refresh from schedule", "#6D28D9", async () =>
            {
                await _api.Call("payroll", new() { ["op"] = "refresh", ["id"] = id });
                Toast("Refreshed");
                // Close, then reopen with the same id, so the sheet shows the run's new status and
                // totals. The reload is not awaited.
                ClosePop();
                _ = PayrollSheet(id);
            }));
            actions.Children.Add(DeskBtn("Approve", "#059669", async () =>
            {
                await _api.Call("payroll", new() { ["op"] = "approve", ["id"] = id });
                Toast("Approved");
                // The desk behind the sheet lists the run's new status too (as Run payroll does).
                ClosePop();
                await OpenScreen("payroll");
                _ = PayrollSheet(id);
            }));
            actions.Children.Add(DeskGhost("Delete draft", async () =>
            {
                // Only a reported removal of exactly 1 closes the sheet and goes back to the payroll
                // desk, without the draft; otherwise the sheet stays open with no toast.
                if (JsonFields.I(await _api.Call("payroll", new() { ["op"] = "delete", ["id"] = id }), "removed") == 1)
                {
                    Toast("Draft deleted");
                    ClosePop();
                    _ = OpenScreen("payroll");
                }
            }));
        }
        if (approved && OfficeAdmin())
        {
            actions.Children.Add(DeskBtn("Mark paid", "#059669", async () =>
            {
                await _api.Call("payroll", new() { ["op"] = "pay", ["id"] = id });
                Toast("Marked paid");
                ClosePop();
                await OpenScreen("payroll");
                _ = PayrollSheet(id);
            }));
            actions.Children.Add(DeskGhost("Reopen", async () =>
            {
                await _api.Call("payroll", new() { ["op"] = "reopen", ["id"] = id });
                Toast("Reopened");
                ClosePop();
                await OpenScreen("payroll");
                _ = PayrollSheet(id);
            }));
        }
        // Print is the desktop_api export (PayrollActions, MainWindow.PayrollLinesAndCharge.cs): the server's PDF of the run.
        actions.Children.Add(DeskGhost("Print", new PayrollActions { window = this, id = id }.ExportPdfAsync));
        body.Children.Add(actions);
        // One card per employee: the hours plus every line.
        foreach (var line in JsonFields.List(run, "lines"))
        {
            int lid = JsonFields.I(line, "id");
            var lc = new StackPanel { Spacing = 4 };
            lc.Children.Add(new TextBlock { Text = JsonFields.S(line, "name") + "   ·   " + Money(JsonFields.D(line, "total")), FontWeight = FontWeight.Bold });
            lc.Children.Add(new TextBlock
            {
                Text = JsonFields.I(line, "appointments") + " visits · " + JsonFields.S(line, "employment_type") + " · " + JsonFields.S(line, "pay_method") + " @ " + Money(JsonFields.D(line, "rate")),
                FontSize = 12, Foreground = BrushOf("#475569"),
            });
            foreach (var i in JsonFields.List(line, "jobs"))
                lc.Children.Add(new TextBlock
                {
                    Text = JsonFields.S(i, "date") + "  " + JsonFields.S(i, "start") + "–" + JsonFields.S(i, "end") + "  " + JsonFields.S(i, "label") + "  " + Money(JsonFields.D(i, "job_pay")),
                    FontSize = 11,
                });
            // Editing controls appear only on draft runs and only for office admins.
            if (draft && OfficeAdmin())
            {
                // Invariant "0.00" formatting shows 12.5 as "12.50" with a dot whatever the user's
                // locale, matching the text that Save sends back.
                var wages = new TextBox { Text = JsonFields.D(line, "wages").ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), Watermark = "Wages", Width = 90 };
                var bonus = new TextBox { Text = JsonFields.D(line, "bonus").ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), Watermark = "Bonus", Width = 80 };
                var share = new TextBox { Text = JsonFields.D(line, "profit_share").ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), Watermark = "Profit share", Width = 90 };
                var ded = new TextBox { Text = JsonFields.D(line, "deductions").ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), Watermark = "Deductions", Width = 90 };
                var clocked = new TextBox { Watermark = "Clocked hours", Width = 110 };
                var note = new TextBox { Text = JsonFields.S(line, "notes"), Watermark = "Note", Width = MiniW };
                var method = new TextBox { Text = JsonFields.S(line, "pay_method"), Watermark = "hourly", Width = 80 };
                var rate = new TextBox { Text = JsonFields.D(line, "rate").ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), Watermark = "Rate", Width = 70 };
                lc.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { method, rate, clocked, wages, bonus, share, ded, note } });
                lc.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = {
                    DeskBtn("Save", "#6D28D9", async () =>
                    {
                        // The amounts go out as the raw box text, not parsed numbers. Save does
                        // not reload the sheet, so the totals shown stay as loaded until it is
                        // reopened.
                        var f = new Dictionary<string, object?> { ["op"] = "line_update", ["id"] = lid, ["wages"] = wages.Text, ["bonus"] = bonus.Text, ["profit_share"] = share.Text, ["deductions"] = ded.Text, ["notes"] = note.Text, ["pay_method"] = method.Text, ["rate"] = rate.Text };
                        // Clocked hours go out only when the box holds a whole number, so a blank
                        // entry or one like "7.5" leaves the field out of the request entirely.
                        if (int.TryParse(clocked.Text, out int h)) f["clocked_hours"] = h;
                        await _api.Call("payroll", f);
                        Toast("Saved");
                    }),
                    DeskGhost("Remove", async () =>
                    {
                        // This removes one employee line by its own id, not the run id; the sheet
                        // reloads only when one line was removed.
                        if (JsonFields.I(await _api.Call("payroll", new() { ["op"] = "remove", ["id"] = lid }), "removed") == 1)
                        {
                            Toast("Removed");
                            ClosePop();
                            _ = PayrollSheet(id);
                        }
                    }),
                } });
            }
            body.Children.Add(DeskCard(new Border { Padding = new Thickness(10), Child = lc }));
        }
        // Add a person to a draft run.
        if (draft && OfficeAdmin())
        {
            var pick = new ComboBox { Width = 220, PlaceholderText = "Add a person" };
            foreach (var st in JsonFields.List(r, "staff"))
                pick.Items.Add(new ComboBoxItem { Content = JsonFields.S(st, "name"), Tag = JsonFields.S(st, "id") });
            var addPerson = DeskBtn("Add person", "#6D28D9", async () =>
            {
                if (pick.SelectedItem is ComboBoxItem sel && sel.Tag is string sid)
                {
                    await _api.Call("payroll", new() { ["op"] = "add_person", ["id"] = id, ["staff_id"] = sid });
                    Toast("Added");
                    ClosePop();
                    _ = PayrollSheet(id);
                }
            });
            body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { pick, addPerson } });
        }
        // Long runs scroll inside a sheet capped at 640 pixels high.
        ShowSheet(new ScrollViewer { Content = body, MaxHeight = 640 }, 760, true);
    }

    // Recurring jobs: the clients that have a recurring schedule.
    private async Task RecurringJobs()
    {
        int token = ++_navToken;
        Mark("reports");
        ShowBusyPage("recurring jobs");
        try
        {
            var r = await _api.Call("appt_recur", new() { ["op"] = "clients" });
            // A newer navigation bumps _navToken, so a slow response for an earlier page is
            // dropped rather than painted over it.
            if (token != _navToken || _host == null) return;
            PaintRecurClients(r);
        }
        catch (Exception e)
        {
            // Failures from a superseded navigation are swallowed so they don't replace the page
            // now showing.
            if (token != _navToken) return;
            ShowFail("Recurring jobs", e);
        }
    }

    // One client's recurring schedule.
    private async Task ClientJobs(string clientId)
    {
        int token = ++_navToken;
        Mark("reports");
        ShowBusyPage("schedule");
        try
        {
            var r = await _api.Call("appt_recur", new() { ["op"] = "schedule", ["client_id"] = clientId });
            if (token != _navToken || _host == null) return;
            PaintRecurSchedule(r);
        }
        catch (Exception e)
        {
            if (token != _navToken) return;
            ShowFail("Schedule", e);
        }
    }

}
