using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow : Window
{
    private async Task OpenBillingInvoice(System.Text.Json.JsonElement job, bool paid)
    {
        AimInvoice(job, !paid);
        // The fuller desk load (MainWindow.InvoiceDesk.cs): a visit with no invoice yet loads by its
        // appointment, which RenderInvoiceDesk does not send.
        await OpenInvoiceDeskAsync();
    }

    /// <summary>Open the reviews screen focused on this job's customer.</summary>
    private async Task OpenReview(System.Text.Json.JsonElement job)
    {
        var clientId = JsonFields.S(job, "client_id");
        // An empty client_id and "0" both mean the appointment has no customer. In either case no
        // reviews screen is opened.
        if (clientId.Length == 0 || clientId == "0") { Toast("This appointment has no customer yet."); return; }
        ArmReviewFocus(clientId, JsonFields.S(job, "name"));
        await OpenScreen("reviews", null, null);
    }

    /// <summary>
    /// Pick the staff assigned to a job in a sheet.
    /// </summary>
    private async Task ShowStaffPicker(int apptId, string customer)
    {
        // Ids below 1 are rejected before any server call is made.
        if (apptId < 1) { Toast("This invoice is not linked to a job."); return; }
        var info = await _api.Call("appt_assign",
            new Dictionary<string, object?> { ["op"] = "open", ["id"] = apptId });

        var current = new HashSet<string>(StringComparer.Ordinal);
        // Empty ids are skipped. A roster entry with no id therefore always starts unchecked.
        foreach (var id in JsonFields.Strings(info, "assigned")) if (id.Length > 0) current.Add(id);
        var staff = JsonFields.List(info, "staff");

        var boxes = new List<(string id, string name, CheckBox box)>();
        var list = new StackPanel { Spacing = 0 };
        var count = new TextBlock { FontSize = 15, Foreground = BrushOf("#5B21B6"), FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

        if (staff.Count == 0)
            list.Children.Add(new TextBlock { Text = "No staff are on the roster yet.", FontSize = 16, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });

        foreach (var s in staff)
        {
            var sid = JsonFields.S(s, "id");
            var sname = JsonFields.S(s, "name"); if (sname.Length == 0) sname = "Staff";
            // Only an explicit JSON false marks someone inactive; a missing or any other value
            // counts as active. Inactive staff are still listed, so an existing assignment can be
            // seen and unchecked.
            var active = !s.TryGetProperty("active", out var a) || a.ValueKind != System.Text.Json.JsonValueKind.False;
            var label = active ? sname : sname + " (inactive)";
            var on = current.Contains(sid);
            var box = new CheckBox
            {
                Content = label, IsChecked = on,
                FontSize = 16, FontWeight = FontWeight.SemiBold,
                Foreground = BrushOf(active ? "#0F172A" : "#64748B"),
                MinHeight = 48, Padding = new Thickness(10, 8),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center
            };
            var row = new Border
            {
                Background = on ? BrushOf("#F5F3FF") : Brushes.White,
                BorderBrush = BrushOf(on ? "#C4B5FD" : "#E2E8F0"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Margin = new Thickness(0, 0, 0, 6), Child = box
            };
            box.IsCheckedChanged += (_, _) =>
            {
                var c = box.IsChecked == true;
                row.Background = c ? BrushOf("#F5F3FF") : Brushes.White;
                row.BorderBrush = BrushOf(c ? "#C4B5FD" : "#E2E8F0");
                // The loop reads boxes when the event fires, so it counts every row, including
                // rows added after this handler was attached. With 5 staff and 2 checked the text
                // reads "2 of 5 assigned".
                int n = 0; foreach (var b in boxes) if (b.box.IsChecked == true) n++;
                count.Text = boxes.Count == 0 ? "" : n + " of " + boxes.Count + " assigned";
            };
            boxes.Add((sid, sname, box));
            list.Children.Add(row);
        }
        void refreshCount()
        {
            int n = 0; foreach (var b in boxes) if (b.box.IsChecked == true) n++;
            count.Text = boxes.Count == 0 ? "" : n + " of " + boxes.Count + " assigned";
        }
        // This sets the starting count before any box is toggled. With an empty roster the text
        // stays empty.
        refreshCount();

        var cancel = new Button { Content = "Cancel", Classes = { "quiet" }, MinHeight = 48, Padding = new Thickness(16, 0), Margin = new Thickness(0, 0, 6, 0),
            Background = Brushes.White, Foreground = BrushOf("#0F172A"), BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(12), FontSize = 16, FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center, Cursor = new Cursor(StandardCursorType.Hand) };
        var apply = new Button { Content = "Apply", Classes = { "quiet" }, MinHeight = 48, Padding = new Thickness(16, 0), Margin = new Thickness(6, 0, 0, 0),
            Background = BrushOf("#5B21B6"), Foreground = Brushes.White,
            BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(12), FontSize = 16, FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center, Cursor = new Cursor(StandardCursorType.Hand) };

        async Task save()
        {
            // The whole checked set is sent, not a change list. Names are kept in the same order
            // as ids, and with nothing checked both lists are sent empty.
            var ids = new List<string>();
            var names = new List<string>();
            foreach (var b in boxes)
            {
                if (b.box.IsChecked != true) continue;
                ids.Add(b.id);
                names.Add(b.name);
            }
            var body = new Dictionary<string, object?> { ["op"] = "set" };
            body["id"] = apptId;
            body["staff"] = ids;
            body["staff_names"] = names;
            await _api.Call("appt_assign", body);
            // The sheet closes and the toast shows only after the server call returns.
            CloseSheet();
            Toast("Assignment saved");
            await RefreshOpenAppts();
        }

        // Click handlers need the void signature, so the awaited save is wrapped here, in Guard,
        // which toasts a failed save instead of letting it escape the handler.
        async void onApply(object? s, Avalonia.Interactivity.RoutedEventArgs ev) { await Guard(save); }
        void onCancel(object? s, Avalonia.Interactivity.RoutedEventArgs ev) { CloseSheet(); }
        cancel.Click += onCancel;
        apply.Click += onApply;

        var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Margin = new Thickness(0, 10, 0, 0) };
        actions.Children.Add(cancel);
        Grid.SetColumn(apply, 1);
        actions.Children.Add(apply);

        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        titleRow.Children.Add(new TextBlock { Text = "\uf234", FontFamily = FaSolid, FontSize = 18, Foreground = BrushOf("#5B21B6"), VerticalAlignment = VerticalAlignment.Center });
        titleRow.Children.Add(new TextBlock { Text = "Assign staff", FontSize = 20, FontWeight = FontWeight.Black, Foreground = BrushOf("#1E1B4B"), VerticalAlignment = VerticalAlignment.Center });
        head.Children.Add(titleRow);
        var x = new Button { Content = "×", Classes = { "quiet" }, Width = 40, Height = 40, Background = Brushes.Transparent,
            Foreground = BrushOf("#0F172A"), BorderThickness = new Thickness(0), FontSize = 22, FontWeight = FontWeight.Bold,
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand) };
        x.Click += (_, _) => CloseSheet();
        Grid.SetColumn(x, 1);
        head.Children.Add(x);

        var subject = customer.Length > 0 ? customer : "This job";
        var card = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 8) };
        card.Children.Add(head);
        card.Children.Add(new TextBlock { Text = subject, FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#334155"), TextWrapping = TextWrapping.Wrap });
        card.Children.Add(new TextBlock { Text = "Check everyone on this job.", FontSize = 15, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
        // The list height follows the window, with a floor: a 700-high window gives 400, and
        // anything under 480 gives 180.
        var scroll = new ScrollViewer { Content = list, MaxHeight = Math.Max(180, Bounds.Height - 300), HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        var wrap = new StackPanel { Margin = new Thickness(14, 12, 14, 14) };
        wrap.Children.Add(card); wrap.Children.Add(scroll); wrap.Children.Add(count); wrap.Children.Add(actions);
        ShowSheet(wrap, 480, false);
    }

    // ----------------------------- backup & restore ---------------------------

    private int _backupGen;

    // Elapsed seconds as m:ss, or h:mm:ss from an hour up.
    private static string FmtDuration(long secs)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, secs));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }

    /// <summary>
    /// Owner-only: manage encrypted archives on the server.
    /// </summary>
    private async Task ManageBackups()
    {
        System.Text.Json.JsonElement r;
        try { r = await _api.Call("backup_status"); }
        catch (Exception e) { Toast(e.Message); return; }
        // Access is granted if either the server reports can_backup or an earlier call already set
        // _canBackup. The flag is then set to true and nothing here clears it, so later openings
        // pass even if the server stops reporting can_backup.
        if (!JsonFields.B(r, "can_backup") && !_canBackup) { Toast("Only the owner can manage backups."); return; }
        _canBackup = true;
        // Each opening of this sheet takes a new generation number. Progress arriving for an older
        // sheet then fails the check in show and is dropped instead of writing to a status block
        // that is no longer displayed.
        int gen = ++_backupGen;

        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#334155") };
        var list = new StackPanel { Spacing = 4 };

        async Task refreshList()
        {
            var b = await _api.Call("backup_status");
            // The list is rebuilt from scratch on every refresh, so rows for deleted archives
            // disappear.
            list.Children.Clear();
            foreach (var item in JsonFields.List(b, "backups"))
            {
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 2, 0, 2) };
                row.Children.Add(new TextBlock
                {
                    Text = JsonFields.S(item, "name") + "  (" + FmtBytes(JsonFields.L(item, "size")) + ")",
                    FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#334155"),
                    TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
                });
                var rm = new Button { Content = "\uf2ed", FontFamily = FaSolid, Classes = { "quiet", "danger" }, Padding = new Thickness(10, 4) };
                // The name is captured for each row so that each delete button removes its own
                // archive.
                var fn = JsonFields.S(item, "name");
                rm.Click += async (_, _) =>
                {
                    // The delete call runs only after confirmation. The list is reloaded only if
                    // it succeeds; on failure the error is toasted and the rows stay as they were.
                    if (await CcConfirm("Delete backup", "Remove " + fn + " from the server?", "Delete", "#DC2626"))
                    { try { await _api.Call("backup_delete", new Dictionary<string, object?> { ["name"] = fn }); await refreshList(); } catch (Exception e) { Toast(e.Message); } }
                };
                Grid.SetColumn(rm, 1); row.Children.Add(rm);
                list.Children.Add(row);
            }
            // The placeholder appears only when the server listed no backups.
            if (list.Children.Count == 0)
                list.Children.Add(new TextBlock { Text = "No backups stored on the server.", FontSize = 13, Foreground = BrushOf("#94A3B8") });
        }

        void show(System.Text.Json.JsonElement e)
        {
            // Stale update from a previous opening of the sheet; it is ignored.
            if (gen != _backupGen) return;
            var lbl = JsonFields.S(e, "label"); if (lbl.Length == 0) lbl = "Working";
            status.Text = lbl + "...  " + FmtDuration(JsonFields.L(e, "elapsed")) + (JsonFields.S(e, "file").Length > 0 ? "   " + JsonFields.S(e, "file") : "");
        }
        async Task start(System.Func<Task<System.Text.Json.JsonElement>> fn)
        {
            // If starting the job fails, the error is toasted and no watcher is started, so the
            // status keeps its last text.
            try { show(await fn()); }
            catch (Exception e) { Toast(e.Message); return; }
            // The watcher runs while the page it was started on stays (WatchBackup checks the page
            // generation, _navToken).
            WatchBackup(_navToken, status, refreshList);
        }
        async Task doFull() => await start(() => _api.Call("backup_run"));
        async Task doQuick()
        {
            // Only a quick backup asks for confirmation; a full backup starts as soon as it is
            // clicked.
            if (!await CcConfirm("Backup & restore", "Encrypt jobs, customers, receipts, and assignments into one file.\n\nRestore later with RESTORE and your sign-in password.",
                "Backup now", "#6D28D9")) return;
            await start(() => _api.Call("quick_backup"));
        }

        // The status from the permission check fills the progress line right away, so it is not
        // blank while the list loads.
        show(r);
        await refreshList();

        var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        top.Children.Add(DeskBtn("Full backup", "#6D28D9", doFull));
        top.Children.Add(DeskBtn("Quick backup", "#0F766E", doQuick));
        top.Children.Add(DeskGhost("Refresh", async () => { try { await refreshList(); } catch (Exception e) { Toast(e.Message); } }));

        var col = new StackPanel { Spacing = 8 };
        col.Children.Add(new TextBlock { Text = "Backup & restore", FontSize = 18, FontWeight = FontWeight.Black });
        col.Children.Add(new TextBlock { Text = "Archives stay encrypted on the server. Type RESTORE and your sign-in password to put one back. There is no separate archive password.", TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#475569") });
        col.Children.Add(status);
        col.Children.Add(top);
        col.Children.Add(list);
        ShowSheet(new ScrollViewer { Content = col, MaxHeight = 640 }, 720, true);
        WatchBackup(_navToken, status, refreshList);
    }
}
