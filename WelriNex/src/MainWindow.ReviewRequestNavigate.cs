using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow : Window
{
    async Task ShowBackupList()
    {
        var r = await _api.Call("backup_list", null);
        var list = new StackPanel { Spacing = 6 };
        list.Children.Add(new TextBlock
        {
            Text = "Server archives. Restore asks you to type RESTORE and your sign-in password. There is no separate archive password.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = BrushOf("#475569")
        });
        foreach (var b in JsonFields.List(r, "backups"))
        {
            var entry = new BackupEntry { Owner = this, file = JsonFields.S(b, "file") };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            row.Children.Add(new TextBlock
            {
                Text = entry.file + "  ·  " + JsonFields.S(b, "mb") + " MB",
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420
            });
            row.Children.Add(DeskGhost("Download", entry.StartDownload));
            row.Children.Add(DeskGhost("Restore", entry.ConfirmAndRestore));
            list.Children.Add(row);
        }
        // The intro text is always the first child, so a count of 1 means the server returned no
        // backups.
        if (list.Children.Count == 1)
            list.Children.Add(new TextBlock
            {
                Text = "No backups available.",
                Foreground = BrushOf("#64748b")
            });
        ShowSheet(new ScrollViewer { Content = list }, 640, true);
    }

    async Task RequestReview(JsonElement rec)
    {
        var ctx = new ReviewRequestContext { Owner = this };
        ctx.email = JsonFields.S(rec, "email");
        // An empty or missing email fails this check, and the exception is thrown before any sheet
        // is shown.
        if (!ctx.email.Contains('@'))
            throw new InvalidOperationException("No email on file for this customer.");
        ctx.picks = new List<(CheckBox, string, string)>();
        var sites = new StackPanel { Spacing = 6 };
        sites.Children.Add(new TextBlock
        {
            Text = "Loading review sources…",
            Foreground = BrushOf("#64748B")
        });
        ctx.err = new TextBlock
        {
            Foreground = BrushOf("#BE123C"),
            FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap
        };
        var compose = Solid("Compose email", "#7C3AED");
        var cancel = WhiteBtn("Cancel");
        cancel.Click += ctx.OnCloseClicked;
        // Clone lets the record outlive the JsonDocument it came from, because the send handler
        // reads it after this method returns.
        ctx.snap = rec.Clone();
        compose.Click += ctx.SendReviewRequest;
        // The sheet opens before the sites request, so the loading text stays visible while the
        // request is pending.
        ShowSheet(new StackPanel
        {
            Spacing = 8,
            Width = 420,
            Children =
            {
                new TextBlock
                {
                    Text = "Request a review",
                    FontSize = 16,
                    FontWeight = FontWeight.ExtraBold,
                    Foreground = BrushOf("#0F172A")
                },
                new TextBlock
                {
                    Text = JsonFields.S(ctx.snap, "name")
                        + (ctx.email.Length > 0 ? "  ·  " + ctx.email : ""),
                    FontSize = 12,
                    Foreground = BrushOf("#64748B"),
                    TextWrapping = TextWrapping.Wrap
                },
                new TextBlock
                {
                    Text = "Choose which review sites to include.",
                    FontSize = 13,
                    Foreground = BrushOf("#475569")
                },
                sites,
                ctx.err,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancel, compose }
                }
            }
        }, 480, true);
        try
        {
            var r = await _api.Call("settings_page", new Dictionary<string, object>
            {
                ["op"] = "get",
                ["page"] = "review_request",
                ["data"] = new Dictionary<string, object>
                {
                    ["client_id"] = JsonFields.I(ctx.snap, "id")
                        .ToString(CultureInfo.InvariantCulture)
                }
            });
            // The first non-empty list among "sites", "links" and "rows" is used.
            var links = JsonFields.List(r, "sites");
            if (links.Count == 0) links = JsonFields.List(r, "links");
            if (links.Count == 0) links = JsonFields.List(r, "rows");
            sites.Children.Clear();
            foreach (var site in links)
            {
                var url = JsonFields.S(site, "url");
                // Entries without a URL are skipped. A blank name only shows as "Review", and the
                // stored name stays empty.
                if (url.Length == 0) continue;
                var box = new CheckBox
                {
                    IsChecked = true,
                    Content = new TextBlock
                    {
                        Text = JsonFields.S(site, "name").Length > 0
                            ? JsonFields.S(site, "name") : "Review",
                        FontWeight = FontWeight.ExtraBold,
                        Foreground = BrushOf("#0F172A")
                    }
                };
                ctx.picks.Add((box, JsonFields.S(site, "name"), url));
                sites.Children.Add(new Border
                {
                    BorderBrush = BrushOf("#CBD5E1"),
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(8, 6),
                    Child = box
                });
            }
            if (ctx.picks.Count == 0)
                sites.Children.Add(new TextBlock
                {
                    Text = "No review URLs configured. Add them under Settings → Review links.",
                    Foreground = BrushOf("#BE123C"),
                    TextWrapping = TextWrapping.Wrap
                });
        }
        catch (Exception ex)
        {
            // On failure the loading text is replaced by the error message. The compose button
            // stays in place with no picks.
            sites.Children.Clear();
            sites.Children.Add(new TextBlock
            {
                Text = ex.Message,
                Foreground = BrushOf("#BE123C"),
                TextWrapping = TextWrapping.Wrap
            });
        }
    }

    // The "Request a review" sheet: the customer, the review sites offered and the error line.
    private sealed class ReviewRequestContext
    {
        public MainWindow Owner;
        public string email = "";
        public JsonElement snap;
        public List<(CheckBox box, string name, string url)> picks;
        public TextBlock err;

        internal void OnCloseClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Owner.ClosePop();

        // Opens the mail composer with a link for each ticked site.
        internal void SendReviewRequest(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            var chosen = picks.Where(p => p.box.IsChecked == true).ToList();
            if (chosen.Count == 0) { err.Text = "Pick at least one review site."; return; }
            var links = string.Join("\n", chosen.Select(p => (p.name.Length > 0 ? p.name + ": " : "") + p.url));
            Owner.ClosePop();
            Owner.OpenCompose(email, "A quick favor?",
                "Hi " + JsonFields.S(snap, "name") + ",\n\nIf you have a minute, a public review helps other families find us:\n\n" + links + "\n\nThank you,\n" + Owner._companyName + "\n", 0);
        }
    }

    async Task ShowRowDetail(string screen, string[] row, List<string> cols)
    {
        if (screen == "help" && row.Length > 1)
        {
            var r = await _api.Call("detail", new Dictionary<string, object>
            {
                ["kind"] = "help",
                ["title"] = row[1]
            });
            var body = new TextBlock
            {
                Text = JsonFields.S(r, "body"),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13
            };
            ShowCard(JsonFields.S(r, "title").Length > 0 ? JsonFields.S(r, "title") : row[1],
                new ScrollViewer { MaxHeight = 420, Content = body }, 480, false);
            return;
        }
        var fields = new StackPanel { Spacing = 2 };
        for (var i = 0; i < row.Length; i++)
        {
            // Columns shorter than the row give "Field" labels. For example, 4 values with 3
            // columns label the last value "Field".
            var label = i < cols.Count ? cols[i] : "Field";
            fields.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 10,
                Foreground = BrushOf("#6B7280")
            });
            fields.Children.Add(new TextBlock
            {
                Text = row[i],
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            });
        }
        // A row with no values gets the heading "Detail".
        ShowCard(row.Length != 0 ? row[0] : "Detail", fields, 480, false);
    }

    async Task Navigate(string name, string date = null, string banner = null)
    {
        // Non-admins asking for "books" are sent to accounting instead, so the accounting checks
        // below also apply to them.
        if (name == "books" && !OfficeAdmin()) name = "accounting";
        // Each call takes a fresh token. The check after Mark lets a later navigation win over
        // this one.
        var token = ++_navToken;
        // The invoice back target is armed only when arriving at accounting from another screen
        // and none is armed yet, so an existing target is never overwritten.
        if (name == "accounting"
            && !string.Equals(_screen, "accounting", StringComparison.Ordinal)
            && _invBackKind.Length == 0)
            ArmInvoiceBack("screen", 0, "");
        // Any screen other than accounting drops the invoice back target and the collection return
        // flag.
        if (name != "accounting")
        {
            _invBackKind = "";
            _collInvoiceReturn = false;
        }
        if (_pop != null) _pop.IsOpen = false;
        // Search and filter state resets only when the screen actually changes. Navigating to the
        // current screen keeps the query.
        if (!string.Equals(_screen, name, StringComparison.Ordinal))
        {
            _query = "";
            if (name != "clients") _clientLetter = "";
            if (name != "sales") _salesArchived = false;
            if (_screen == "reviews" && name != "reviews") ClearReviewFilter();
            if (_screen == "appointments")
            {
                _calQuery = "";
                // The search token advances along with clearing the calendar query when leaving
                // appointments.
                _searchToken = _searchToken + 1;
            }
        }
        if (date != null) _listDate = date;
        _banner = banner ?? "";
        Mark(name);
        // If another Navigate call has taken a newer token by now, this call stops before touching
        // timers or rendering over that screen.
        if (token != _navToken) return;
        // All monitor timers are stopped on every navigation, even when going to the same monitor
        // screen.
        _smsTimer?.Stop();
        _sysTimer?.Stop();
        _emTimer?.Stop();
        _sqlLiteTimer?.Stop();
        _sqlSnapTimer?.Stop();
        if (name != "coldcall") CloseColdCall();
        if (name == "dashboard")
            await ShowDashboard(string.IsNullOrEmpty(_dashDate) ? _today : _dashDate);
        else if (name == "sysmon")
            await RenderSysmonBoard();
        // The monitors on desktop_api (smsmon, emailmon): NavSms (MainWindow.QualitySmsNav.cs) and ShowEmailMonitor (MainWindow.EmailMonitorEstimateDesk.cs).
        else if (name == "sms")
            await NavSms();
        else if (name == "emailmon")
            await ShowEmailMonitor();
        else if (name == "sqlmon")
            await RenderSqlMonitor();
        else if (name == "coldcall")
            await RenderColdCall(false);
        else
            await ShowScreen(name);
    }

    async Task OpenBase64File(string b64, string name)
    {
        if (b64.Length == 0)
        {
            Toast("No file came back.");
            return;
        }
        // Only letters, digits, '-', '.' and '_' are kept, which removes path separators so the
        // file stays in the temp folder. For example, "inv 12/3.pdf" becomes "inv123.pdf".
        var safeName = string.Concat(name.Where(c =>
            char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_'));
        if (safeName.Length == 0) safeName = "welrinex.pdf";
        // A file with the same name in the temp folder is overwritten.
        var path = Path.Combine(Path.GetTempPath(), safeName);
        // Invalid base64 throws a FormatException here, before anything is written.
        await File.WriteAllBytesAsync(path, Convert.FromBase64String(b64));
        // UseShellExecute opens the file with the app the OS associates with its extension.
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }

    async Task LoadSettingsPage(string page, string slug)
    {
        var args = new Dictionary<string, object>
        {
            ["op"] = "get",
            ["page"] = page
        };
        // The slug is sent only when non-empty.
        if (slug.Length > 0) args["slug"] = slug;
        var r = await _api.Call("settings_page", args);
        PaintSettings(r, page, slug);
    }
}
