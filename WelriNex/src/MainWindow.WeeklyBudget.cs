using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace WelriNex;

public partial class MainWindow : Window
{
    // The budget editor's tool button lives on its page context (MainWindow.BudgetPageEditor.cs); only the owner matters to it.
    Button CreateToolButton(string text, Action go) => new BudgetPageContext { Owner = this }.CreateToolButton(text, go);

    private async Task ShowWeeklyBudget()
    {
        if (_host is null) return;
        // The navigation token is captured here; after every await, a token that no longer matches
        // _navToken means the user moved on, so the result is dropped.
        Mark("accounting"); _banner = "budget"; var token = _navToken;
        ShowBusyPage("accounting");
        string week = BudgetMonday(_budgetShift);
        JsonElement doc;
        try { doc = await _api.Call("budget_doc", new() { ["op"] = "get", ["week"] = week }); }
        catch (Exception ex) { if (token == _navToken) ShowFail("Weekly Budget", ex); return; }
        if (token != _navToken || _host is null) return;
        string label = BudgetWeekLabel(week);
        var title = new TextBox { Text = JsonFields.S(doc, "title").Length > 0 ? JsonFields.S(doc, "title") : label, Watermark = "Title", FontSize = 16, FontWeight = FontWeight.Bold };
        var body = new TextBox { Text = JsonFields.S(doc, "html"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 420, FontSize = 14, Watermark = "Start typing. It saves itself.", IsReadOnly = !OfficeAdmin() };
        title.IsReadOnly = !OfficeAdmin();
        if (BooksPhone()) { title.MinHeight = 44; title.HorizontalAlignment = HorizontalAlignment.Left; }
        var status = new TextBlock { Text = JsonFields.S(doc, "updated_at").Length > 0 ? "All changes saved" : "Start typing. It saves itself.", FontSize = 12, Foreground = BrushOf("#64748B") };
        // History starts with the loaded text at index 0. mute stops applyView's own text change
        // from being recorded, and saveEpoch counts save attempts.
        var history = new List<string> { body.Text ?? "" }; int histAt = 0; bool mute = false; int saveEpoch = 0;
        System.Threading.Timer? timer = null;
        Func<Task>? tick = null;
        var tools = new WrapPanel { Orientation = Orientation.Horizontal };
        tools.Children.Add(DeskGhost("‹", () => { _budgetShift--; _budgetNav = true; return ShowWeeklyBudget(); }));
        tools.Children.Add(new Border { Background = BrushOf("#EDE9FE"), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6),
            Child = new TextBlock { Text = label, FontWeight = FontWeight.Bold, Foreground = BrushOf("#4C1D95"), VerticalAlignment = VerticalAlignment.Center } });
        tools.Children.Add(DeskGhost("›", () => { _budgetShift++; _budgetNav = true; return ShowWeeklyBudget(); }));
        tools.Children.Add(DeskGhost("This week", () => { _budgetShift = 0; _budgetNav = true; return ShowWeeklyBudget(); }));
        var bar = new WrapPanel { Orientation = Orientation.Horizontal };
        // The formatting buttons work on the body box through the budget page context (MainWindow.BudgetPageEditor.cs).
        var ctx = new BudgetPageContext { Owner = this, body = body };
        bar.Children.Add(CreateToolButton("Undo", () => { if (histAt > 0) { histAt--; applyView(); } })); bar.Children.Add(CreateToolButton("Redo", () => { if (histAt < history.Count - 1) { histAt++; applyView(); } }));
        bar.Children.Add(CreateToolButton("B", () => ctx.WrapSelection("**", "**"))); bar.Children.Add(CreateToolButton("I", () => ctx.WrapSelection("*", "*"))); bar.Children.Add(CreateToolButton("U", () => ctx.WrapSelection("<u>", "</u>")));
        bar.Children.Add(CreateToolButton("Left", () => ctx.AlignLeft())); bar.Children.Add(CreateToolButton("Center", () => ctx.AlignCenter())); bar.Children.Add(CreateToolButton("Right", () => ctx.AlignRight()));
        bar.Children.Add(CreateToolButton("Bullets", () => ctx.BulletList())); bar.Children.Add(CreateToolButton("1.", () => ctx.NumberedList()));
        bar.Children.Add(CreateToolButton("Red", () => ctx.WrapSelection("<span style=\"color:#b00020\">", "</span>"))); bar.Children.Add(CreateToolButton("Highlight", () => ctx.WrapSelection("<span style=\"background:#fff3a3\">", "</span>")));
        bar.Children.Add(CreateToolButton("13", () => ctx.WrapSelection("<span style=\"font-size:13px\">", "</span>"))); bar.Children.Add(CreateToolButton("20", () => ctx.WrapSelection("<span style=\"font-size:20px\">", "</span>")));
        bar.Children.Add(CreateToolButton("Georgia", () => ctx.WrapSelection("<span style=\"font-family:Georgia\">", "</span>"))); bar.Children.Add(CreateToolButton("Courier", () => ctx.WrapSelection("<span style=\"font-family:Courier\">", "</span>")));
        void ArmSave()
        {
            // The save closure is built once per page load and reused by every timer, so it always
            // saves this page's week.
            tick ??= async () =>
            {
                if (token != _navToken || _host is null) return;
                // The epoch is taken before the await. If another save starts meanwhile, this one
                // finishes with epoch != saveEpoch and leaves "Saving...".
                int epoch = ++saveEpoch; string h = body.Text ?? "";
                try
                {
                    await _api.Call("budget_doc", new() { ["op"] = "save", ["week"] = week, ["title"] = title.Text ?? "", ["html"] = h });
                    if (token == _navToken && _host is not null) status.Text = epoch == saveEpoch ? "All changes saved" : "Saving...";
                }
                catch (Exception ex) { if (token == _navToken) status.Text = "Not saved yet: " + ex.Message; }
            };
            // Each edit disposes the pending timer, so the save runs only after 1400 ms with no
            // further edits.
            timer?.Dispose();
            // The callback runs off the UI thread, so it marshals to the dispatcher before reading
            // the text boxes. An infinite period makes it fire once.
            timer = new System.Threading.Timer(_ => { _ = Dispatcher.UIThread.InvokeAsync(() => tick?.Invoke()); }, null, 1400, System.Threading.Timeout.Infinite);
        }
        void Edited()
        {
            if (mute || history.Count == 0) return;
            // A change that leaves the text equal to the current entry adds no history step.
            if (body.Text == history[histAt]) return;
            // Typing after an undo drops the redo entries past the current position.
            if (histAt < history.Count - 1) history.RemoveRange(histAt + 1, history.Count - 1 - histAt);
            history.Add(body.Text ?? ""); histAt = history.Count - 1;
            // History is capped at 80 entries by dropping the oldest. The current position stays
            // on the newest entry.
            if (history.Count > 80) { history.RemoveAt(0); histAt = history.Count - 1; }
            status.Text = "Saving…";
            ArmSave();
        }
        void applyView()
        {
            mute = true;
            string h = history[histAt];
            int? at = null;
            // If the conversion throws, at stays null and the caret is not moved.
            try { bool off = false; at = EditorToPlain(h, out off); } catch { }
            body.Text = h;
            mute = false;
            if (at is { } p && OfficeEditorFocused())
            {
                int target = Math.Max(0, Math.Min(p, body.Text?.Length ?? 0));
                body.CaretIndex = target;
                IBrush? ink = body.Foreground;
                // The caret and foreground are applied again at the lowest priority, so this runs
                // after pending UI work.
                _ = Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (_host is null || !body.IsAttachedToVisualTree()) return;
                    body.CaretIndex = target;
                    body.SelectionStart = target; body.SelectionEnd = target; body.Foreground = ink;
                }, DispatcherPriority.SystemIdle);
            }
            // The restored text is a change like any other: it is saved.
            status.Text = "Saving…"; ArmSave();
        }
        body.TextChanged += (_, _) => Edited();
        // Title edits are not recorded in undo history; they only restart the save timer. TextChanged
        // comes after the fact, also for the loaded title: only a changed title saves, so a week that
        // is only shown gets no empty document.
        string titleWas = title.Text ?? "";
        title.TextChanged += (_, _) => { if (title.Text == titleWas) return; titleWas = title.Text ?? ""; if (!mute) status.Text = "Saving…"; ArmSave(); };
        var editPanel = new StackPanel { Spacing = 8 };
        editPanel.Children.Add(tools); editPanel.Children.Add(bar); editPanel.Children.Add(title); editPanel.Children.Add(body); editPanel.Children.Add(status);
        if (!OfficeAdmin()) editPanel.Children.Add(new TextBlock { Text = "Only an admin can change the weekly budget.", FontSize = 12, Foreground = BrushOf("#64748B") });
        _host.Children.Clear(); _host.Children.Add(DeskShell("Weekly Budget", label, null, new ScrollViewer { Content = editPanel, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }));
        if (_status is not null) _status.Text = WithStatus("Weekly Budget");
    }

    // Set when the week arrows or "This week" moved the budget page.
    bool _budgetNav;

    // Where the caret goes after undo/redo restores a text: its end. html says it holds markup.
    static int EditorToPlain(string text, out bool html)
    {
        html = text.Contains('<');
        return text.Length;
    }

    // Whether keyboard focus is in a text box of this window.
    bool OfficeEditorFocused() => TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox;

    private async Task RenderWorkOrder()
    {
        if (_host is null) return;
        if (_woBackKind.Length == 0) ArmWorkBack("screen", 0, "");
        Mark("workorder"); int token = _navToken;
        ShowBusyPage("work orders");
        try
        {
            var q = new Dictionary<string, object?>();
            // A work-order id takes precedence over an appointment id. When both are zero, the
            // query is empty.
            if (_billWo > 0) q["id"] = _billWo;
            else if (_billAppt > 0) q["appointment_id"] = _billAppt;
            var r = await _api.Call("workorder_open", q);
            if (token != _navToken || _host is null) return;
            // The ids are cleared only after a successful, still-current load, so a failure keeps
            // them for a retry.
            _billAppt = 0; _billWo = 0;
            PaintWorkOrder(r);
        }
        catch (Exception ex) { if (token == _navToken) ShowFail("Work orders", ex); }
    }

    private async Task ColdCallDone()
    {
        // _ccOpen is held locally because the awaits below may replace it. It is cleared only if
        // it is still this same entry.
        var c = _ccOpen;
        if (c is null) return;
        await _api.Call("cold_call_restore", new() { ["id"] = c.Id });
        // Closing a window that is already gone may throw, and that is ignored.
        c.Status = "open"; c.Released = true; Toast("Back on the list."); try { c.Win.Close(); } catch { }
        if (ReferenceEquals(_ccOpen, c)) _ccOpen = null;
        await RenderColdCall(quiet: true);
    }

    private async Task ConfirmRestoreQuick()
    {
        var r = await _api.Call("backup_list", null);
        // The first file in the server's list order whose name contains -QUICK- or -SHORT-,
        // ignoring case, is used.
        string file = JsonFields.List(r, "backups").Select(x => JsonFields.S(x, "file")).FirstOrDefault(f => f.Contains("-QUICK-", StringComparison.OrdinalIgnoreCase) || f.Contains("-SHORT-", StringComparison.OrdinalIgnoreCase)) ?? "";
        if (file.Length == 0) throw new InvalidOperationException("No quick backup on the server.");
        await ConfirmRestore(file);
    }

    /// <summary>
    /// The background refresh for the week on screen. A clean read updates
    /// memory, so bookings made elsewhere show up; if the job lists differ
    /// from what is on screen, the calendar is drawn again.
    /// </summary>
    private async Task RevalidateWeek(string key, string anchor, string mode, int token, string painted, string viewKey)
    {
        // A separate "|fresh" key keeps at most one revalidation per week key running. finally
        // frees the key even on failure.
        string fresh = key + "|fresh";
        if (_weekTasks.ContainsKey(fresh)) return;
        var task = FetchWeek(key, anchor, mode);
        _weekTasks[fresh] = task;
        try
        {
            var r = await task;
            if (token != _navToken || _host is null) return;
            // No repaint happens if the calendar view changed or the fetched data matches what is
            // already painted.
            if (viewKey != CalendarViewKey()) return;
            // Warm the ranges the user is most likely to turn to next.
            WarmWeeks(r, mode);
            if (CalendarFingerprint(r) == painted) return;
            await RenderWeek(2);
        }
        catch { }
        finally { _weekTasks.Remove(fresh); }
    }

    private async Task RevokeGiftCardFlow(string code, int id)
    {
        string a = await AskChoice("Revoke this gift card?",
            "Are you sure you want to revoke this card" + (code.Length > 0 ? " (" + code + ")" : "") + " and remove credit from the customer’s account?",
            ("yes", "Yes, revoke", "#BE123C"), ("no", "Cancel", "#64748B"));
        // Any answer other than "yes" cancels without calling the server.
        if (a != "yes") return;
        await _api.Call("gift", new() { ["op"] = "revoke", ["id"] = id });
        _giftPick = -1;
        Toast("Card revoked and customer credit removed.");
        await RenderGiftDesk();
    }

    /// <summary>
    /// Unless now is set, the search waits 180 ms. A newer call changes _clientFind, so superseded
    /// calls return.
    /// </summary>
    private async Task ClientsSoon(bool now, int find, string q)
    {
        try { if (!now) await Task.Delay(180); }
        catch { return; }
        if (find != _clientFind) return;
        // A new query always starts from page 1.
        _clientQuery = q; _clientPage = 1;
        try { await FillClientRows(); }
        catch (Exception ex)
        {
            // An error is shown only if this call is still the latest search.
            if (find != _clientFind || _clientList is null) return;
            _clientList.Children.Clear(); _clientList.Children.Add(new TextBlock { Text = ex.Message, Foreground = BrushOf("#9F1239"), Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap });
        }
    }
}
