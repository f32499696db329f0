/*
 * Builds and shows a modal sheet for editing a customer's upcoming recurring visits, and sends
 * report names to the right place. OpenRecurringVisits fetches the visit list and the team roster
 * from the API and fills a new RecurEditor with fresh state. It lays out a header, scrollable rows
 * and a hidden Save footer, then waits on the editor's completion task until the sheet is done.
 * Afterwards it re-renders the dashboard or the week view if the editor recorded any change, save
 * or closed item. OpenReport sends hyphenated names to a web report and moved modules to their own
 * screens, and shows the rest as a text card built from dashboard chart series.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System.Text.Json;

namespace WelriNex;

public partial class MainWindow : Window
{
    private async Task OpenRecurringVisits(int apptId, Action<string> onThisDate)
    {
        var editor = new RecurEditor();
        editor.Owner = this;
        editor.apptId = apptId;
        editor.onThisDate = onThisDate;
        JsonElement d;
        // If the list call throws, its message is toasted and the method returns before any sheet
        // is shown, so the editor built above is simply dropped.
        try { d = await _api.Call("appt_recur", new Dictionary<string, object?> { { "op", "list" }, { "id", apptId } }); }
        catch (Exception ex) { Toast(ex.Message); return; }
        editor.who = JsonFields.S(d, "client_name");
        if (editor.who.Length == 0) editor.who = "this customer";
        // A mode of exactly "series" gets the series wording; any other mode, including a missing
        // one, names the customer (or the fallback phrase).
        string sub = JsonFields.S(d, "mode") == "series"
            ? "Upcoming visits in this recurring series. Changing a date saves it immediately."
            : $"Upcoming visits for {editor.who}. Changing a date saves it immediately.";
        // Per-sheet state starts empty or false here, and the checks after the sheet closes read
        // changed, killedOpen and recurSaved to decide whether to refresh.
        editor.changed = new List<(string Id, string From, string To)>();
        editor.boxIds = new Dictionary<TextBox, string>();
        editor.killedOpen = false;
        editor.rows = new StackPanel { Spacing = 0 };
        editor.sub = new TextBlock
        {
            Text = $"{editor.who}  ·  {JsonFields.I(d, "count")} upcoming  ·  {sub}", FontSize = 12,
            TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#64748B"),
        };
        // The empty id standing for Unassigned is always the first choice, ahead of the fetched
        // team members.
        editor.team = new List<(string, string)> { ("", "Unassigned") };
        try
        {
            var m = await _api.Call("appt_meta");
            // Members with an empty name are skipped. If the meta call fails, the catch below
            // swallows the error and the list keeps only Unassigned.
            foreach (var t in JsonFields.List(m, "team"))
            {
                string tid = JsonFields.S(t, "id");
                string tname = JsonFields.S(t, "name");
                if (tname.Length != 0) editor.team.Add((tid, tname));
            }
        }
        catch { }
        editor.lines = new List<RecurLine>();
        editor.recurSaved = false;
        // The picker overlay starts invisible and ignores input. It is added to the same grid cell
        // after the card, so it covers the card whenever it is shown.
        editor.picker = new Grid
        {
            IsVisible = false,
            IsHitTestVisible = false,
            Background = new SolidColorBrush(Color.Parse("#CC0F172A")),
        };
        // Rows are rendered only after lines, team and picker exist on the editor.
        editor.RenderRows(d);
        editor.save = new Button
        {
            Content = new TextBlock { Text = "Save", Foreground = Brushes.White, FontWeight = FontWeight.ExtraBold, FontSize = 13 },
            Background = BrushOf("#6D28D9"), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 8),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        var close = new Button
        {
            Content = "×", FontSize = 20, FontWeight = FontWeight.Bold, Width = CalSlot, Height = CalSlot,
            Background = BrushOf("#F1F5F9"), Foreground = BrushOf("#0F172A"), BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(0),
        };
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 8) };
        head.Children.Add(new StackPanel
        {
            Children =
            {
                new TextBlock { Text = "Edit recurring services", FontSize = 18, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#0F172A") },
                editor.sub,
            }
        });
        // The close button is restyled after it is built, and these later values win, so it ends
        // up as a fixed 40 by 40 white square with a thin border instead of its CalSlot size.
        Grid.SetColumn(close, 1);
        close.VerticalAlignment = VerticalAlignment.Top;
        close.Classes.Add("quiet");
        close.Width = 40; close.Height = 40; close.MinWidth = 40; close.MinHeight = 40; close.MaxWidth = 40; close.MaxHeight = 40;
        close.Padding = new Thickness(0);
        close.HorizontalContentAlignment = HorizontalAlignment.Center;
        close.VerticalContentAlignment = VerticalAlignment.Center;
        close.CornerRadius = new CornerRadius(8);
        close.Background = Brushes.White;
        close.BorderBrush = BrushOf("#E2E8F0");
        close.BorderThickness = new Thickness(1);
        close.Content = new TextBlock
        {
            Text = "×", FontSize = 22, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -2, 0, 0),
        };
        head.Children.Add(close);
        var foot = new Border
        {
            Background = BrushOf("#F8FAFC"), BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(10, 8), Child = editor.save,
        };
        editor.save.HorizontalAlignment = HorizontalAlignment.Right;
        var dock = new DockPanel { LastChildFill = true, Margin = new Thickness(0), Background = BrushOf("#F1F5F9") };
        var top = new Border
        {
            Background = Brushes.White, BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(0, 0, 0, 1), Child = head,
        };
        DockPanel.SetDock(top, Dock.Top);
        dock.Children.Add(top);
        // The footer holding Save starts hidden.
        foot.IsVisible = false;
        DockPanel.SetDock(foot, Dock.Bottom);
        dock.Children.Add(foot);
        // The ScrollViewer is added last, so with LastChildFill it takes the space left between
        // the header and the footer.
        dock.Children.Add(new ScrollViewer
        {
            Content = editor.rows,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(12, 8, 20, 16),
        });
        // The await further down stays suspended until editor code completes this task.
        editor.sheetDone = new TaskCompletionSource<bool>();
        close.Click += editor.OnSheetCloseClicked;
        editor.save.Click += editor.OnSaveClicked;
        // When _sheets is null, nothing is shown or awaited. The flags keep their starting values,
        // so no refresh follows either.
        if (_sheets != null)
        {
            _sheets.Background = new SolidColorBrush(Color.Parse("#990F172A"));
            // Any earlier sheet content is removed, so only this sheet is shown.
            _sheets.Children.Clear();
            var s = new Grid();
            var card = new Border
            {
                Child = dock, Background = BrushOf("#F1F5F9"),
                HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
            };
            card.MaxWidth = 760;
            card.HorizontalAlignment = HorizontalAlignment.Center;
            card.Margin = new Thickness(24, 28);
            card.CornerRadius = new CornerRadius(18);
            card.ClipToBounds = true;
            card.BoxShadow = BoxShadows.Parse("0 24 60 0 #66000000");
            s.Children.Add(card);
            s.Children.Add(editor.picker);
            _sheets.Children.Add(s);
            _sheets.IsVisible = true;
            _sheets.IsHitTestVisible = true;
            await editor.sheetDone.Task;
        }
        // When the editor sets killedOpen, ClosePop runs before the view refresh.
        if (editor.killedOpen) ClosePop();
        if (editor.changed.Count > 0 || editor.killedOpen || editor.recurSaved)
        {
            // The refresh goes to the dashboard for _dashDate if that screen is current, otherwise
            // to the week view with 0.
            if (_screen == "dashboard") await ShowDashboard(_dashDate);
            else await RenderWeek(0);
        }
    }

    private async Task OpenReport(string name)
    {
        // Any name containing a hyphen opens as a web report, with the range reset to "6" and the
        // day to 0.
        if (name.Contains('-'))
        {
            _reportRange = "6";
            _reportDay = 0;
            await OpenWebReport(name, null, null);
            return;
        }
        // Moved modules open their real screen.
        if (name == "Collections") { await OpenScreen("collections"); return; }
        if (name == "Bookings") { await OpenScreen("bookings"); return; }
        if (name == "Staff") { await OpenScreen("staff"); return; }
        if (name == "Payroll") { await OpenScreen("payroll"); return; }
        if (name == "Reviews") { await OpenScreen("reviews"); return; }
        if (name == "Gift cards") { await OpenScreen("giftcards"); return; }

        // This call is not wrapped in a try, so a failure reaches the caller. A response without
        // "charts" leaves ch as a default element.
        JsonElement d = await _api.Call("dashboard");
        JsonElement ch = d.TryGetProperty("charts", out var c) ? c : default;
        // Zip pairs the series by index and stops at the shorter one, so 3 labels with 2 revenue
        // values give 2 lines. Status mix and Top cleaners are sorted by count, highest first.
        string text = name switch
        {
            "Revenue" => string.Join("\n", JsonFields.Strings(ch, "labels").Zip(JsonFields.Doubles(ch, "revenue")).Select(p => $"{p.First}    {Money0(p.Second)}")),
            "Jobs volume" => string.Join("\n", JsonFields.Strings(ch, "labels").Zip(JsonFields.Doubles(ch, "jobs_completed")).Zip(JsonFields.Doubles(ch, "jobs_booked")).Select(p => $"{p.First.First}    done {p.First.Second}    booked {p.Second}")),
            "Status mix" => string.Join("\n", JsonFields.Strings(ch, "status_labels").Zip(JsonFields.Doubles(ch, "status_counts")).OrderByDescending(p => p.Second).Select(p => $"{p.First}    {p.Second}")),
            "Top cleaners" => string.Join("\n", JsonFields.Strings(ch, "cleaner_labels").Zip(JsonFields.Doubles(ch, "cleaner_counts")).OrderByDescending(p => p.Second).Select(p => $"{p.First}    {p.Second}")),
            _ => "Open the matching module from More.",
        };
        // An empty string, for example from empty series, is replaced by a placeholder, and the
        // card is shown at width 480.
        ShowCard(name, new TextBlock { Text = text.Length == 0 ? "No rows for this report." : text, FontSize = 14, TextWrapping = TextWrapping.Wrap }, 480);
    }
}
