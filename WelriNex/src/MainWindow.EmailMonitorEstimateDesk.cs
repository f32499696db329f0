/*
 * Builds three pages into the shared _host panel: an email monitor, an estimates desk and a
 * gift-card desk. Each entry point calls Mark with its page key, captures the current _navToken
 * and awaits server calls through _api.Call. After the awaits it compares the captured token with
 * _navToken and drops the result if navigation has moved on. The email monitor keeps its mutable
 * state on an ActionContext, whose handlers are wired to the controls and to a 15-second
 * DispatcherTimer held in _emTimer. The estimate and gift-card pages show a busy page first, then
 * paint from the returned JSON or show a failure page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        // Email monitor: mount the page at once, pull the first reading, then poll every 15 seconds
        // while this page is still the one on screen.
        async Task ShowEmailMonitor()
        {
            var ctx = new ActionContext();
            ctx.Owner = this;
            // Without a host the method returns before stopping the existing timer or building
            // anything.
            if (_host == null) return;
            Mark("emailmon");
            // The captured token is compared after the first pull, so a page the user has already
            // left never starts polling.
            ctx.token = _navToken;
            // Stops the timer from an earlier visit, so an older context does not keep ticking
            // alongside the new one; a fresh timer is created only after the first pull.
            _emTimer?.Stop();
            // All three feeds start unpaused, and the box filter starts at "all", which matches
            // the Tag of the only combo item added below.
            ctx.pauseIn = false;
            ctx.pauseOut = false;
            ctx.pauseDel = false;
            ctx.boxSlug = "all";
            // These labels and panels live on the context rather than in locals, so the context's
            // methods can reach them after the page is built.
            ctx.Timestamp = new TextBlock { Text = "—", FontSize = 11, Foreground = BrushOf("#64748b") };
            ctx.queue = new TextBlock { Text = "n/a", FontSize = 11, Foreground = BrushOf("#64748b") };
            ctx.viewing = new TextBlock { Text = "ALL BOXES", FontSize = 11, FontWeight = FontWeight.Black, Foreground = BrushOf("#334155") };
            ctx.boxPick = new ComboBox
            {
                MinWidth = 180, MaxWidth = 256, FontSize = 12, FontWeight = FontWeight.Black,
                Background = Brushes.White, Foreground = BrushOf("#0f172a")
            };
            ctx.boxPick.Items.Add(new ComboBoxItem { Content = "ALL BOXES", Tag = "all" });
            // SelectedIndex is set before SelectionChanged is wired, so this initial selection
            // does not trigger OnBoxSelectionChanged.
            ctx.boxPick.SelectedIndex = 0;
            ctx.InboundPanel = new StackPanel();
            ctx.outb = new StackPanel();
            ctx.del = new StackPanel();

            // Each toggle gets a getter/setter pair over a context flag, so the toggle reads and
            // writes the shared pause state rather than a copy.
            var inToggle = MakePauseToggle(ctx.GetInboundPaused, ctx.SetInboundPaused);
            var outToggle = MakePauseToggle(ctx.GetOutboundPaused, ctx.SetOutboundPaused);
            var delToggle = MakePauseToggle(ctx.GetDeletePaused, ctx.SetDeletePaused);

            var purge = new Button
            {
                Content = "Purge 24h+ stuck", Background = BrushOf("#e11d48"), Foreground = Brushes.White,
                BorderBrush = BrushOf("#9f1239"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 2), FontSize = 10, FontWeight = FontWeight.Black,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            purge.Click += ctx.OnRemoveStuckMailClicked;

            var voice = new Button
            {
                Content = "Test voice", Background = BrushOf("#047857"), Foreground = Brushes.White,
                CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 6), Margin = new Thickness(6, 0, 0, 0),
                FontSize = 12, FontWeight = FontWeight.Black, Cursor = new Cursor(StandardCursorType.Hand)
            };
            voice.Click += ctx.OnSpeakNewMailClicked;

            var tools = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            tools.Children.Add(new TextBlock
            {
                Text = "Mailbox", FontSize = 11, FontWeight = FontWeight.Black, Foreground = BrushOf("#475569"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
            });
            tools.Children.Add(ctx.boxPick);
            tools.Children.Add(MiniBtn("Sysmon", "#1e293b", "#0f172a", Brushes.White, ctx.OpenSystemMonitor));
            tools.Children.Add(MiniBtn("SQL monitor", "#6d28d9", "#5b21b6", Brushes.White, ctx.OpenSqlMonitor));
            tools.Children.Add(voice);

            // The title column takes the remaining width, and the tools column sizes to its
            // content.
            var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 8) };
            var titles = new StackPanel();
            titles.Children.Add(new TextBlock { Text = "Email monitor", FontSize = 18, FontWeight = FontWeight.Black, Foreground = BrushOf("#0f172a"), TextWrapping = TextWrapping.Wrap });
            titles.Children.Add(new TextBlock { Text = "Super Admin · times in Eastern (Detroit) · Exim queue + inbound IMAP / outbound log", FontSize = 11, Foreground = BrushOf("#64748b"), TextWrapping = TextWrapping.Wrap });
            head.Children.Add(titles);
            Grid.SetColumn(tools, 1);
            head.Children.Add(tools);

            var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 0, 0, 8) };
            status.Children.Add(new TextBlock { Text = "Updated", FontSize = 11, Foreground = BrushOf("#64748b") });
            status.Children.Add(ctx.Timestamp);
            status.Children.Add(new TextBlock { Text = "· queue", FontSize = 11, Foreground = BrushOf("#64748b") });
            status.Children.Add(ctx.queue);
            status.Children.Add(new TextBlock { Text = "· viewing", FontSize = 11, Foreground = BrushOf("#64748b") });
            status.Children.Add(ctx.viewing);

            var outTools = new StackPanel { Orientation = Orientation.Horizontal };
            outTools.Children.Add(purge);
            outTools.Children.Add(outToggle);

            // Inbound sits in column 0 and outbound in column 2, with a fixed 12-pixel gutter
            // between them; the two star columns split the remaining width equally.
            var cols = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
            cols.Children.Add(BuildSectionPanel("Inbound", "#34d399", inToggle, ctx.InboundPanel, 448));
            var outbound = BuildSectionPanel("Outbound", "#34d399", outTools, ctx.outb, 448);
            Grid.SetColumn(outbound, 2);
            cols.Children.Add(outbound);

            // The delivered panel sits below the two-column grid in the body stack, so it spans
            // the full width.
            var delivered = BuildSectionPanel("Recently delivered  (last 48 hours)", "#7dd3fc", delToggle, ctx.del, 288);
            delivered.Margin = new Thickness(0, 12, 0, 0);

            // Wired only after the initial selection, so only user changes reach the handler.
            ctx.boxPick.SelectionChanged += ctx.OnBoxSelectionChanged;

            var body = new StackPanel();
            body.Children.Add(head);
            body.Children.Add(status);
            body.Children.Add(cols);
            body.Children.Add(delivered);
            var page = new Border
            {
                Background = BrushOf("#f1f5f9"),
                Padding = new Thickness(12),
                Child = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = body }
            };
            // The new page replaces whatever the host was showing, so the layout is visible with
            // placeholder values before any data arrives.
            _host.Children.Clear();
            _host.Children.Add(page);

            await ctx.PullMail(true);
            // If the user navigated away during the first pull, no timer is created at all.
            if (ctx.token != _navToken) return;
            // Kept in the field so the next call to this method can stop it.
            _emTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _emTimer.Tick += ctx.OnPollTick;
            _emTimer.Start();
        }

        // Estimates: the list, or the editor when one is open or being started. After every await the nav
        // token is checked, so a stale response can't paint over a page that's no longer on screen.
        async Task RenderEstimateDesk()
        {
            if (_host == null) return;
            Mark("estimates");
            int token = _navToken;
            // For example, with _estEditing false and _estId 0 the list is shown; a positive id
            // always opens the editor for that estimate.
            bool editing = _estEditing || _estId > 0;
            // The busy page goes up before any await, so the old page is not left on screen while
            // requests run.
            ShowBusyPage("estimates");
            try
            {
                if (!editing)
                {
                    var list = await _api.Call("estimate", new Dictionary<string, object> { ["op"] = "list" });
                    // _host is checked again because it may have changed during the await.
                    if (token != _navToken || _host == null) return;
                    PaintEstimateList(list);
                    return;
                }

                // Fields the server omits stay default, with ValueKind Undefined; the company
                // fallback below relies on that.
                JsonElement estimate = default, client = default, lead = default, company = default;
                string number = "";
                if (_estId > 0)
                {
                    // An existing estimate's client, lead and company are accepted only when they
                    // are JSON objects; the estimate itself is taken whatever its kind.
                    var got = await _api.Call("estimate", new Dictionary<string, object> { ["op"] = "get", ["id"] = _estId });
                    if (got.TryGetProperty("estimate", out var est)) estimate = est;
                    if (got.TryGetProperty("client", out var cl) && cl.ValueKind == JsonValueKind.Object) client = cl;
                    if (got.TryGetProperty("lead", out var ld) && ld.ValueKind == JsonValueKind.Object) lead = ld;
                    if (got.TryGetProperty("company", out var co) && co.ValueKind == JsonValueKind.Object) company = co;
                }
                else
                {
                    // For a new estimate the number comes from the server. The pending lead and
                    // seed client are used once: their flags are cleared even when the value was
                    // not an object, so a later render will not reuse them.
                    var next = await _api.Call("estimate", new Dictionary<string, object> { ["op"] = "next_number" });
                    number = JsonFields.S(next, "number");
                    if (_estHasPendingLead && _estPendingLead.ValueKind == JsonValueKind.Object) lead = _estPendingLead;
                    _estHasPendingLead = false;
                    if (_estHasSeedClient && _estSeedClient.ValueKind == JsonValueKind.Object) client = _estSeedClient;
                    _estHasSeedClient = false;
                }

                var templates = await _api.Call("estimate", new Dictionary<string, object> { ["op"] = "templates" });
                // The company from templates is a fallback, used only when the estimate response
                // supplied no company object.
                if (company.ValueKind != JsonValueKind.Object && templates.TryGetProperty("company", out var tc) && tc.ValueKind == JsonValueKind.Object)
                    company = tc;

                JsonElement services = default;
                var popular = new List<string>();
                // Services and popular names are optional; failures here are swallowed, so the
                // editor still opens with default services and an empty list.
                try
                {
                    var sv = await _api.Call("estimate", new Dictionary<string, object> { ["op"] = "services" });
                    if (sv.TryGetProperty("services", out var s)) services = s;
                }
                catch { }
                try
                {
                    var meta = await _api.Call("appt_meta", null);
                    // Empty names are skipped and duplicates are compared without case, so "Trim"
                    // followed by "trim" keeps only "Trim".
                    foreach (var name in JsonFields.Strings(meta, "popular"))
                        if (name.Length > 0 && !popular.Contains(name, StringComparer.OrdinalIgnoreCase)) popular.Add(name);
                }
                catch { }

                // One check after all the awaits: the requests still run after navigation, but
                // nothing is painted.
                if (token != _navToken || _host == null) return;
                PaintEstimate(estimate, number, client, lead, company, templates, services, popular);
            }
            catch (Exception ex) { if (token == _navToken) ShowFail("Estimates", ex); }
        }

        /// <summary>
        /// Loads the gift-card list and paints it, using the same token guard as the other pages.
        /// </summary>
        async Task RenderGiftDesk()
        {
            if (_host == null) return;
            Mark("giftcards");
            int token = _navToken;
            ShowBusyPage("giftcards");
            JsonElement res;
            // On failure the error page is shown only if this page is still current, and the
            // method stops.
            try { res = await _api.Call("gift", new Dictionary<string, object> { ["op"] = "list" }); }
            catch (Exception ex) { if (token == _navToken) ShowFail("Gift cards", ex); return; }
            if (token != _navToken || _host == null) return;
            // The cached rows are replaced only after the response is known to be current, so a
            // stale reply cannot overwrite them.
            _giftRows.Clear();
            // Clone makes each row independent of the response's underlying JsonDocument, so the
            // cached rows remain usable after the response is gone.
            foreach (var row in JsonFields.List(res, "rows")) _giftRows.Add(row.Clone());
            // A selection past the new end is cleared; for example, a pick of 5 with 3 rows
            // becomes -1.
            if (_giftPick >= _giftRows.Count) _giftPick = -1;
            PaintGiftDesk(res);
        }
    }
}
