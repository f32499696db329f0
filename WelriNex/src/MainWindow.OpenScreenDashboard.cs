using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    // The top bar's shed ("squash") state used by OpenScreen: the pieces of the bar it resizes, and the
    // values it remembers on the first shed so the next dashboard open can put them back.
    private const double BtnH = 32;
    private const double CellH = 22;
    private const double DateSquashW = 110;
    private Control _topBlock;
    private Control _topBarOuter;
    private Control _topBarInner;
    private Control _circleToday;
    private Control _circleNow;
    private Control _pillToday;
    private Control _pillNow;
    private readonly List<Control> _squashCells = new();
    private readonly List<Control> _barSlots = new();
    private Border _squashStart;
    private Border _squashServer;
    private Control _squashTime;
    private Control _squashName;
    private Control _squashCity;
    private Control _squashShift;
    private Control _squashBreak;
    private Border _dateMargin;
    private Control _dateZone;
    private Control _statusMargin;
    private Border _selectPad;
    private Control _dayLabel;
    private TextBlock _server;
    private TextBlock _city;
    private TextBlock _name;
    private TextBlock _shiftText;
    // The More pill's count badge. OpenScreen styles it on every open, so it exists from the start;
    // the top bar decides where it shows.
    private Border _moreBadge = new()
    {
        Background = BrushOf("#E11D48"), CornerRadius = new CornerRadius(8), Padding = new Thickness(3, 0),
        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, IsVisible = false,
    };
    private TextBlock _moreBadgeText = new() { FontSize = 9, Foreground = Brushes.White, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center };
    private bool _squashed;
    private bool _sqSquash;
    private double _sqCapName;
    private double _sqCapCity;
    private (double w, double c) _sqServerFont;
    private Thickness _sqName;
    private Thickness _sqCity;
    private Thickness _sqClockZone;
    private Thickness _sqServerWidget;
    private Thickness _sqDate;
    private Thickness _sqDateZone;
    private Thickness _sqDateShape;
    private Thickness[] _sqBars;
    private Thickness _sqStatus;
    private Thickness _sqSelectPad;
    private Thickness _sqStartMargin;
    private Thickness _sqStartPad;
    private double _sqStartHeight;
    private Thickness _sqStartShift;
    private double _sqShiftFont;
    private string _lastError;

    static Control BadgeIcon(int icon, double size, out Border badge, out TextBlock text)
    {
        var stack = new Grid { Width = 28, Height = PillH };
        stack.Children.Add(new TextBlock
        {
            Text = Ico(icon), FontFamily = IconFont, FontSize = size, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        });
        text = new TextBlock { FontSize = 8, Foreground = Brushes.White, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center };
        // The badge starts hidden; callers set its text and visibility through the out parameters.
        badge = new Border
        {
            Background = BrushOf("#E11D48"), CornerRadius = new CornerRadius(8), MinWidth = 14, Height = 14, Padding = new Thickness(3, 0),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, IsVisible = false, Child = text,
        };
        stack.Children.Add(badge);
        return stack;
    }

    /// <summary>
    /// Each call scales explicit sizes by another 0.85 from whatever they are now, and nothing here
    /// restores them, so repeated calls compound (34 → 29 → 25). Auto (NaN) sizes and sizes of 1 or
    /// less are left alone. Fonts never drop below 8. The walk follows only a Border's child, a
    /// Panel's children and a ContentControl's content.
    /// </summary>
    static void ShrinkHeader(Control c)
    {
        // Rounds away from zero to whole units, e.g. 42 → 35.7 → 36 and 15 → 12.75 → 13.
        if (c.Width > 1 && !double.IsNaN(c.Width)) c.Width = Math.Round(c.Width * 0.85, MidpointRounding.AwayFromZero);
        if (c.Height > 1 && !double.IsNaN(c.Height)) c.Height = Math.Round(c.Height * 0.85, MidpointRounding.AwayFromZero);
        // Fonts keep one decimal: 16 → 13.6, while 9 → 7.65 → 7.7 is lifted to the floor of 8.
        if (c is TextBlock txt) txt.FontSize = Math.Max(8, Math.Round(txt.FontSize * 0.85, 1));
        if (c is Border b) { if (b.Child is Control bc) ShrinkHeader(bc); return; }
        if (c is Panel p) { foreach (var ch in p.Children) if (ch is Control cc) ShrinkHeader(cc); return; }
        if (c is ContentControl contentControl && contentControl.Content is Control cctrl) ShrinkHeader(cctrl);
    }

    // one of the rail's or the top bar's little round icon buttons, with its own red notification bubble
    static Button MiniBtn(int icon, IBrush fg, IBrush bg, bool showBadge, out Border badge, out TextBlock badgeText)
    {
        // ClipToBounds is off here and on the button, so the bubble can hang over the edge.
        var stack = new Grid
        {
            Width = 34, Height = 34, Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = false,
        };
        stack.Children.Add(new TextBlock
        {
            Text = Ico(icon), FontFamily = IconFont, FontSize = 16, Foreground = fg,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 1, 0, 0),
        });
        // Both stay null when there is no badge, so callers must check before showing one.
        badge = null; badgeText = null;
        if (showBadge)
        {
            badgeText = new TextBlock { FontSize = 9, Foreground = Brushes.White, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // Not hit-testable, so a press on the bubble still reaches the button.
            badge = new Border
            {
                Background = BrushOf("#E11D48"), CornerRadius = new CornerRadius(8), MinWidth = 15, Height = 15, Padding = new Thickness(3, 0),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 6, 6, 0), IsVisible = false, IsHitTestVisible = false, Child = badgeText,
            };
            stack.Children.Add(badge);
        }
        var btn = new Button
        {
            Classes = { "flat" }, Width = 42, Height = 42, CornerRadius = new CornerRadius(12), Background = bg,
            Padding = new Thickness(4), ClipToBounds = false,
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            // Press, not Release: the rail and the top bar are rebuilt by Mark() / BuildTop(), and every mark and
            // every redraw has to land on the FIRST press; on release a press could be consumed before the new
            // child was marked, which is the "needs two presses" problem.
            ClickMode = ClickMode.Press,
            Content = stack,
        };
        return btn;
    }

    // counter-style clock ready: the front end's two hour digits flip in a small vertical window
    void UpdateClock()
    {
        // Converted to Zone(), so the clock follows that zone rather than the machine's.
        var now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Zone());
        // The colon flips on every tick, so one on-off cycle spans two ticks.
        _colonLit = !_colonLit;
        if (_clockHour != null) _clockHour.Text = now.ToString("hh");
        if (_clockColon != null)
        {
            _clockColon.Opacity = _colonLit ? 1 : 0;
            _clockColon.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
            // The unlit colon is both invisible and squashed to 0.72 × 0.40 around its centre.
            _clockColon.RenderTransform = new ScaleTransform(_colonLit ? 1 : 0.72, _colonLit ? 1.15 : 0.40);
        }
        if (_clockRest != null) _clockRest.Text = now.ToString("mm") + " " + now.ToString("tt");
        // The day number is unpadded and followed by OrdinalSuffix. The day and month names and
        // the "hh"/"tt" parts use the current culture.
        if (_dateText != null) _dateText.Text = now.ToString("ddd, MMM ") + now.Day + OrdinalSuffix(now.Day);
    }

    void Mark(string screen)
    {
        // _screen is set before the fetch awaits, so the check after the await can see that a
        // later Mark has taken over and drop this load.
        _screen = screen;
        // Screens with no entry map to "", which lights no rail button.
        string on = screen switch
        {
            "dashboard" => "dash",
            "mail" => "mail",
            "accounting" or "books" => "accounting",
            "workorders" or "appointments" or "dispatch" => "appts",
            "bookings" => "bookings",
            "clients" => "clients",
            "payments" or "collections" => "collect",
            "marketing" or "giftcards" or "checklists" or "reviews" => "extras",
            "help" => "help",
            "quality" => "quality",
            "reports" => "reports",
            "sales" or "coldcall" => "sales",
            "settings" or "website" => "settings",
            "staff" or "payroll" => "staff",
            _ => "",
        };
        foreach (var kv in _railBtns) kv.Value.Classes.Set("on", kv.Key == on);
        // Books is a drawer now - it lives under Accounting, so there is no rail button to mark.

        string tabOn = screen switch
        {
            "dashboard" => "dashboard",
            "sales" or "coldcall" => "sales",
            "clients" => "clients",
            "appointments" or "dispatch" => "appointments",
            _ => "",
        };
        foreach (var kv in _tabBtns) PaintTab(kv.Value, kv.Key == tabOn, false);
        // More lights whenever no tab matched, which covers every screen outside the tab map.
        if (_moreBtn != null) PaintTab(_moreBtn, tabOn.Length == 0, false);
    }

    // One look per tab state: a touch button with the slate/white TABS pill, sitting on the grey bar.
    static void PaintTab(Button b, bool on, bool slate)
    {
        // Height is pinned to 34 through Min and Max, so content cannot stretch the tab.
        b.VerticalAlignment = VerticalAlignment.Bottom; b.Height = 34; b.MinHeight = 34; b.MaxHeight = 34;
        b.Margin = new Thickness(1, 0);
        b.CornerRadius = new CornerRadius(8, 8, 0, 0);
        b.Padding = new Thickness(14, 2);
        b.FontSize = 13;
        b.FontWeight = on ? FontWeight.Bold : FontWeight.SemiBold;
        // The off state returns early; border thickness 0 hides whatever BorderBrush an earlier
        // on-state left behind.
        if (!on) { b.Background = Brushes.Transparent; b.Foreground = Brushes.White; b.BorderThickness = new Thickness(0); return; }
        b.Background = BrushOf(slate ? "#526070" : "#FFFFFF");
        b.Foreground = BrushOf(slate ? "#FFFFFF" : "#111827");
        b.BorderBrush = BrushOf(slate ? "#526070" : "#CBD5E1");
        b.BorderThickness = new Thickness(1, 1, 1, 0);
    }

    // --- loading -------------------------------------------------------------------------------------
    // The "Visual already has a parent" crash again - but not only on the dashboard.  The widget panels and the
    // workspace drawer go through the same Mount(), so the dashboard has to leave the tree BEFORE a panel goes
    // in, or the add throws.  Quality / Reports / Settings / Staff went blank for exactly that reason - their
    // panels reparented a dashboard still attached to _host, and the exception left the old page on screen.
    static bool ParentClash(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
            if (e is InvalidOperationException && e.Message.Contains("visual parent", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    // The status line: who is signed in, then the open screen's own note (as the books page writes it).
    string SignedLine() => "Signed in as " + _userName + (_userRole.Length > 0 ? " (" + _userRole + ")" : "");

    string WithStatus(string text) => string.IsNullOrEmpty(text) ? SignedLine() : SignedLine() + "   ·   " + text;

    // The loaded day's booked revenue: the last dashboard's appointments, cancelled ones left out.
    // Empty while nothing priced is loaded; nothing is fetched for it.
    string StatusMoney()
    {
        double sum = JsonFields.List(_lastDash, "appointments").Where(j => !JsonFields.B(j, "cancelled")).Sum(j => JsonFields.D(j, "price"));
        return sum > 0 ? Money(sum) : "";
    }

    async Task OpenScreen(string name, string banner = null, string date = null)
    {
        // A date hint takes precedence over the banner.
        string hint = date ?? banner;
        Mark(name);
        try
        {
            var data = await Api.ScreenAsync(name, hint);
            // BUG fixed: the poll and the notification refreshes re-drive THIS - so a user focused on a
            // different rail screen had the dashboard rebuilt on top of it the moment the next refresh
            // landed (the "it lost the current screen and went back to the dashboard" report).  Screen
            // loads are static snapshots; only the live dashboard follows its refresh feed.  LoadAsync's
            // poll already routes dashboard data to ShowDashboard, so nothing legitimate is dropped.
            if (_screen != name) return;
            // WIDGETS is the customize-dashboard editor - a full page with the whole widget catalogue, not a
            // drawer, so open it alone and mark neither the rail nor a drawer as current.
            bool drawer = name is not ("dashboard" or "mail" or "accounting" or "collections" or "quality" or "reports" or "marketing" or "settings" or "sales" or "staff" or "workorders" or "bookings" or "widgets");
            // The tab row shows only for screens outside the list above.
            _tabRow.IsVisible = drawer;
            // The cached dashboard surfaces survive only a dashboard reopen whose data has "_wx"
            // while the weather host still holds content; any other open drops them.
            if (name != "dashboard" || JsonFields.Find(data, "_wx") == null || _wxHost?.Child == null) DropCachedSurfaces();
            if (name == "dashboard") await ShowDashboard(hint);
            else RenderScreen(data ?? default);
            // a drawer that hosts a full list/workbench sheds the window to that pane - the bar drops the
            // date line and its spacings compress (Fold, 2026-01-31); the dashboard keeps the date.
            bool sheds = name is "mail" or "collections" or "sales" or "staff";
            // the name line, the activity icons and the search block only belong to the dashboard - every
            // other screen is a full-size workbench with its own title, so they stay out of the way
            if (_hello?.Parent is Control helloRow) helloRow.IsVisible = name == "dashboard";

            // Clean Board numbers your activity board INDEPENDENTLY of the dashboard - yesterday may be no.2 here
            // and no.1 on the web.  Only the dashboard owns its "#N" caption; every other screen (sales =
            // own leads, clients = customers) owns its own badge.
            if (name == "dashboard")
                _moreBadgeText.Text = data != null && JsonFields.Bool(data, "indicator_visible") ? JsonFields.S(data, "indicator_text") : "";

            // Every load repaints the status line - a load comes back with the date the server's clock says is
            // today, and routing only the strings that changed left the topbar date and the status line on
            // yesterday's date until something else refreshed.
            // Status belongs to whichever screen just opened - never to mail/books in the middle of LoadAsync,
            // and never the stale "Dashboard" left over from the poll (that was the scrap bug).
            if (name == "mail") _status.Text = WithStatus(JsonFields.S(data, "total_label"));
            // a work order / a million-dollar total is a number FORMATTED upstream - it has to pass
            // through with its commas, and the mill symbol is not a code number either
            else if (name == "workorders") _status.Text = WithStatus(JsonFields.Bool(data, "truncated") ? "1M+ records" : JsonFields.S(data, "total") + " jobs");
            else if (name == "bookings" && JsonFields.S(data, "work_market_value_24") is { Length: > 0 } wmv24) _status.Text = WithStatus("Today's WV $" + wmv24);
            else if (name == "bookings") _status.Text = WithStatus(JsonFields.S(data, "total") + " pending · WV $" + JsonFields.S(data, "work_market_value"));
            else if (name == "accounting") _status.Text = WithStatus(JsonFields.S(data, "total") + " transactions");
            else if (name is "sales" or "clients" or "collections") _status.Text = WithStatus(JsonFields.S(data, "total_label"));
            else if (name == "staff") _status.Text = WithStatus(JsonFields.S(data, "active_label"));
            else if (name == "payroll") _status.Text = WithStatus(JsonFields.S(data, "count") + " pay checks");
            else if (name == "marketing") _status.Text = WithStatus(JsonFields.S(data, "email_subscriber_label"));
            else if (name == "quality") _status.Text = WithStatus(JsonFields.S(data, "headline"));
            else if (name == "reports") _status.Text = WithStatus(JsonFields.S(data, "report_count") + " reports");
            else if (name == "settings") _status.Text = WithStatus(JsonFields.S(data, "version"));
            // a website sync is "Synced <stamp> | <mode> Mode"; every other website screen is a status word
            else if (name == "website")
            {
                var st = JsonFields.S(data, "status");
                // An empty status, or one equal to the "saved" label, reads as "Settings".
                // GetProperty throws when the labels object has no "saved", and that lands in the
                // catch below.
                _status.Text = WithStatus((st.Length == 0 || st == JsonFields.Labels(data)?.GetProperty("saved").GetString()) ? "Settings" : st);
            }
            else if (name == "widgets") _status.Text = WithStatus(JsonFields.S(data, "subtitle"));
            else if (name == "help") _status.Text = WithStatus(JsonFields.S(data, "section"));
            else if (name is "dispatch" or "appointments")
            {
                // The topbar line reads "Dispatch" and "Work Orders" - never the raw screen name (that was the
                // "Workorders Updated" status-line breakage).  One status per screen: revenue only while a value
                // is actually loaded - never to scan for it - and the bare record count otherwise.
                var just = (JsonFields.Has(data, "just_updated") && JsonFields.S(data, "just_updated") is { Length: > 0 } ju) ? ju : "";
                var label = name == "dispatch" ? "Dispatch" : "Work Orders";
                var money = StatusMoney();
                // Revenue leads only when StatusMoney returns text; otherwise only the update note
                // shows.
                _status.Text = WithStatus(_screen != name ? label : money.Length > 0 ? money + " revenue · " + just : just);
            }
            else if (name == "payments")
            {
                _status.Text = WithStatus(JsonFields.Has(data, "queue_count")
                    ? (JsonFields.S(data, "queue_count").Length > 0 ? JsonFields.S(data, "queue_count") + " invoices" : "Invoice not queued yet")
                    : "Settings");
            }
            else if (name == "sync")
                _status.Text = WithStatus(string.Join("  ", JsonFields.List(data, "sources").Select(s => JsonFields.S(s, "label") + ":" + JsonFields.S(s, "status"))));

            // Each page comes from the existing per-screen renderers: the invoice desk (or the weekly
            // budget) for accounting, the mail screen, the packets desk, RenderScreen's pages, and the
            // office grid for the rest. The dashboard is already drawn.
            if (name == "accounting")
            {
                if (banner == "budget") await ShowWeeklyBudget(); else await OpenInvoiceDeskAsync();
            }
            else if (name == "mail") await RenderMail();
            else if (name is "collections" or "payments" or "sales" or "clients" or "staff" or "workorders" or "bookings") RenderScreen(data ?? default);
            else if (name == "marketing") Mount(BeginPackets());
            else if (name == "quality") await RenderQuality();
            else if (name is "reports" or "sync" or "giftcards" or "checklists" or "reviews" or "settings" or "website" or "payroll" or "dispatch" or "coldcall" or "appointments" or "widgets" or "more") RenderScreen(data ?? default);
            else if (name != "dashboard") RenderOffice(data ?? default);

            // Only the window shrinks - the name line, activity icons and the search block stay put (Fold,
            // 2026-01-29).  Set only when it CHANGES: an unconditional Height = NaN on a 1280-wide bar reads as
            // "shapeshifting" (Fold, 2026-01-31) and thrashes Avalonia's layout.
            if (_topBlock != null)
            {
                _topBlock.IsVisible = name == "dashboard";
                // Shed the window every Open, every time - the old guard bailed when the height was unchanged,
                // which left the drawer's widths at the dashboard compression (2026-01-31).  Geometry stays.
                if (_topBarOuter != null) _topBarOuter.Height = sheds ? 52 : 40;
                _topBarInner.Height = sheds ? 48 : 36;
                double h = sheds ? CellH : PillH;
                foreach (var b in new[] { _circleToday, _circleNow, _pillToday, _pillNow })
                {
                    b.Height = h; b.MinHeight = h;
                    if (sheds) b.MaxHeight = CellH;
                }
                // v1.18: fixed-cell heights too (squashed time / Start Day cards) - once, as the bar sheds;
                // a later shed open finds them shrunk already, and an open that does not shed puts their
                // height back.
                if (sheds && !_squashed) foreach (var p in _squashCells) ShrinkHeader(p);
                // v1.19: the four grey bars (more / user / notes / intercom) sit tight beside the Start
                // circle - a per-widget 4px right gap (_barSlots), for dashboard too (2026-01-31)
                foreach (var p in _barSlots) p.Margin = new Thickness(p.Margin.Left, p.Margin.Top, 4, p.Margin.Bottom);
                if (sheds)
                {
                    // Everything below is captured once, on the first shed after an unshed and before
                    // this open writes its shed values, so a second shed open in a row keeps the first
                    // snapshot and the unshed puts back the dashboard's own layout.
                    if (!_squashed)
                    {
                        _sqCapName = _clockHour.FontSize; _sqCapCity = _dateText.FontSize;
                        _sqServerFont = (_server != null ? _server.FontSize : 0, _city?.FontSize ?? 0);
                        _sqSquash = true;
                        _sqName = _squashName.Margin; _sqCity = _squashCity.Margin;
                        _sqClockZone = _squashTime.Margin; _sqServerWidget = _squashServer.Margin;
                        _sqDate = _dateMargin.Padding;
                        _sqDateZone = _dateZone.Margin; _sqDateShape = _dateMargin.Margin;
                        _sqBars = _barSlots.Select(p => p.Margin).ToArray();
                        _sqStatus = _statusMargin.Margin;
                        _sqSelectPad = _selectPad.Padding;
                        // The four status widgets.
                        _sqStartMargin = _squashStart.Margin; _sqStartPad = _squashStart.Padding;
                        _sqStartHeight = _squashStart.Height; _sqStartShift = _squashShift.Margin;
                        _sqShiftFont = _shiftText.FontSize;
                    }
                    _status.IsVisible = false;
                    _dateText.IsVisible = false; _dayLabel.IsVisible = false;
                    _squashStart.IsVisible = _squashServer.IsVisible = _squashBreak.IsVisible = false;
                    _clockHour.FontSize = 24;
                    if (_clockRest != null) _clockRest.FontSize = 16;
                    _dateMargin.Margin = new Thickness(6, 5, 0, 7);
                    _statusMargin.Margin = new Thickness(6, 0, 0, 5);
                    // v1.20-alpha: the datestamp SHRINKS with the rest of the bar (width + Grotesk, never
                    // condensed - visible but smaller than the dashboard one) instead of vanishing.
                    _dateMargin.Width = DateSquashW;
                    _dateText.IsVisible = true;
                    _dateText.FontSize = 13;
                    _dateMargin.Padding = new Thickness(6, 4, 6, 5);
                    _squashTime.Margin = new Thickness(0);

                    // v1.24-alpha: the two status widgets - Start Day and SERVER stayed full size on sheds,
                    // so the slimmed time strip towered over ~20px grey rgba(0,0,0,0.15) plates.  The cells
                    // themselves are definite and StretchToFill, so a wrapper-only Height change still rendered
                    // 55px; ShrinkHeader edits the CELLS (ActualHeight wins over Width/Height).
                    // Start Day's wrapper keeps its 6px sheds margin only (top shift 1px - v1.25-alpha):
                    _squashStart.IsVisible = h == BtnH;
                    // On the open that sheds the bar the cells already went through ShrinkHeader above,
                    // so this is a second pass in the same open and leaves them near 0.72 of their size
                    // (0.85 × 0.85); a later shed open shrinks them no further.
                    if (h == CellH && !_squashed) foreach (var p in _squashCells) ShrinkHeader(p);
                    _squashStart.Height = h; _squashStart.MinHeight = h;
                    _squashStart.Padding = new Thickness(6, 2, 6, h == BtnH ? 0 : 2);
                    _squashStart.Margin = new Thickness(6, h == BtnH ? 2 : 5, 8, h == BtnH ? 4 : 3);
                    _squashShift.Margin = new Thickness(2, 0);
                    // clock momentum (v1.25-alpha): the server pill and its inner text shrink TOGETHER - the old bar
                    // only shrank the outer pill shell and left the digits in their 30px dashboard cell,
                    // so the weather/server text towered over the slimmed date and time
                    _squashServer.Height = h; _squashServer.MinHeight = h;
                    _squashServer.Padding = new Thickness(6, 2);
                    _squashServer.Margin = new Thickness(6, h == BtnH ? 2 : 5, 8, h == BtnH ? 4 : 3);

                    // REVERSIBILITY (alpha.10): the squash seams used to live in XAML bar-only triggers and ONLY
                    // _clock_trigger.Revert() turned them off - so a late server-clock or Conclude pass, and the
                    // drawer widget set their own margins and fonts after every open, left the slim shed SHAPE glued
                    // onto the dashboard's own bar.  Engaging here converts the remembered values to seam form once;
                    // RevertSquash restores them on the way back (the QUALITY~COLOR geometry), and a second Open of
                    // the SAME screen reaches no squash change at all, so a drawer's live pulse values mid-session
                    // survive while any change of screen sheds and unsheds cleanly.
                    if (!_squashed)
                    {
                        // ShrinkHeader's seam check keys off _squashed, so it is true here before the
                        // conversion below.
                        _squashed = true;
                        // v1.25-alpha - the widget-height commit only changed the CELLS' heights; the slimmed time
                        // strip kept the dashboard margins/font, so the red ~20px plates sat crowded against the
                        // 30px-tall grey rgba(0,0,0,0.15) plates.  ServerStatus owns its ZonePending margin off
                        // _squashed, and the Start Day wrapper - stretching inside the narrower cell - left its
                        // per-side asymmetric sheds padding, so its top nuance (6,1,6,2) crept under NOW.
                        var ny = h == BtnH ? 1.0 : 5.0;
                        // ny is 1 when h equals BtnH and 5 otherwise; at 1 the margin is zero, at
                        // 5 it is (-5, 5).
                        _squashName.Margin = ny == 1 ? new Thickness(0) : new Thickness(-5, ny);
                        _squashCity.Margin = _squashName.Margin;
                        if (_server != null) _server.FontSize = 27;
                        if (_city != null) _city.FontSize = 13.5;
                        _squashTime.Margin = new Thickness(0, ny);
                        _squashServer.Margin = new Thickness(6, ny, 8, h == BtnH ? 4 : 3);
                        _dateZone.Margin = _squashTime.Margin;
                        _dateMargin.Margin = _squashServer.Margin;
                        _dateMargin.Padding = _squashStart.Padding;
                        // The right margin is set equal to the left one.
                        foreach (var p in _barSlots) p.Margin = new Thickness(p.Margin.Left, p.Margin.Top, p.Margin.Left, p.Margin.Bottom);
                        // v1.27-alpha: below the bars - the "SERVER Select your location" line crowded them
                        _statusMargin.Margin = new Thickness(6, h == BtnH ? 1 : 5, 0, h == BtnH ? 0 : 2);
                        _selectPad.Padding = new Thickness(0);
                    }
                }
                else if (_squashed)
                {
                    _squashed = false;
                    _dateMargin.Width = double.NaN;
                    _clockHour.FontSize = 32;
                    if (_clockRest != null) _clockRest.FontSize = 20;
                    _dateText.FontSize = 16;
                    // A zero means nothing was remembered, so that font is left as it is. The
                    // tuple is then cleared so the next shed captures fresh values.
                    if (_sqServerFont.w > 0 && _server != null) _server.FontSize = _sqServerFont.w;
                    if (_sqServerFont.c > 0 && _city != null) _city.FontSize = _sqServerFont.c;
                    _sqServerFont = default;
                    _status.IsVisible = true;
                    if (_sqSquash)
                    {
                        _squashStart.IsVisible = true;
                        _clockHour.FontSize = _sqCapName;
                        _clockRest.FontSize = 20;
                        _dateText.FontSize = _sqCapCity;
                        _status.FontSize = 17;
                        _squashName.Margin = _sqName;
                        _squashCity.Margin = _sqCity;
                        _squashTime.Margin = _sqClockZone;
                        _squashServer.Margin = _sqServerWidget;
                        _dateZone.Margin = _sqDateZone;
                        _dateMargin.Padding = _sqDate;
                        _dateMargin.Margin = _sqDateShape;
                        // _sqBars was captured from _barSlots at the first shed, so the list has
                        // to keep the same length and order until this restore, or the index walks
                        // off the array.
                        for (var i = 0; i < _barSlots.Count; i++) _barSlots[i].Margin = _sqBars[i];
                        _statusMargin.Margin = _sqStatus;
                        _selectPad.Padding = _sqSelectPad;
                        // The status widgets - restore the remembered values with a Height round-trip, never a
                        // full ShrinkHeader revert (M22.4): ShrinkHeader(false) applies per-WIDTH working sizes
                        // that the 1280px+ breakpoint does not reassert, freezing the cells at their last drawer
                        // width until a relaunch.  The Height knob wins at every width - the seam's own model.
                        // The shed shrank the cells (at the cell height); h here is the pill height.
                        foreach (var p in _squashCells) p.Height = double.NaN;
                        _squashStart.Height = _sqStartHeight;
                        _squashStart.Margin = _sqStartMargin;
                        _squashStart.Padding = _sqStartPad;
                        _squashShift.Margin = _sqStartShift;
                        _shiftText.FontSize = _sqShiftFont;
                        _squashed = false;
                    }
                }
            }

            // The dashboard now carries its activity count in the More pill's badge (Fold, 2026-01-31),
            // shown even while another screen is open (2026-01-31). The pill keeps the look Mark gave
            // it: lit only when no tab matched the screen.
            bool full = sheds;
            var moreOn = _tabBtns.Values.All(t => t.FontWeight != FontWeight.Bold);
            PaintTab(_moreBtn, moreOn, false);
            // Badge sizes: 15 × 15 with 9pt text and a 4 inset on shed screens; at least 18 wide
            // by 17 tall with 10pt text and a 6 inset elsewhere.
            _moreBadge.MinWidth = full ? 15 : 18;
            _moreBadge.Height = full ? 15 : 17;
            _moreBadgeText.FontSize = full ? 9 : 10;
            _moreBadge.Margin = new Thickness(0, full ? 4 : 6, full ? 4 : 6, 0);
        }
        catch (Exception ex)
        {
            // The message reaches the status line and _lastError before any recovery runs.
            _status.Text = name + " - " + ex.Message;
            _lastError = name + ": " + ex.Message;
            // A reparent clash gets no dashboard fallback: the cached surfaces are dropped so the
            // next open builds from scratch, and the status line keeps the error.
            if (ParentClash(ex))
            {
                DropCachedSurfaces();
                _lastError += "  [panel reparent]";
            }
            else
            {
                // BUG (2026-08): every open(..) button that hits this catch lands here.  WassenClick and
                // the top-bar handlers await with no try/catch of their own, so the throw escaped the
                // async void handler and the runtime killed the whole desktop process - "the whole App died
                // on me, not the window".  The dashboard knows how to recover (it falls back to a plain
                // .dashboard fetch); every other screen now does too, and prints the cause in the status
                // line (the _lastError echo above) so the next incident says why instead of vanishing.
                if (_screen != name || name == "dashboard") return;
                // The nested open handles its own errors in its catch; this empty catch keeps
                // anything left over from reaching the async void caller.
                try { await OpenScreen("dashboard"); } catch { }
            }
        }
    }

    static string DashRaw(JsonElement data, string name)
    {
        // A missing section and a non-object document both give "", so they compare equal as a
        // signature. Otherwise the raw JSON text is compared exactly, so a change in spacing or
        // property order alone forces a repaint.
        if (data.ValueKind != JsonValueKind.Object || !data.TryGetProperty(name, out var part)) return "";
        return part.GetRawText();
    }

    void PaintSlot(Border slot, string sig, ref string prev, Func<Control> build)
    {
        // An empty slot always builds even when the signature matches, so the first paint after a
        // rebuild is never skipped.
        if (slot.Child != null && sig == prev) return;
        prev = sig;
        var built = build();
        // The fresh build goes through Release before it becomes the slot's child, the same path
        // Mount takes for pages.
        Release(built);
        slot.Child = built;
    }

    static void Release(Control c) => TreeGuard.Release(c);

    // When the tree is UNMOUNTED, everything handed to slots must go OUT first: the date shed-guard
    // below (_dateMarginHome) unparents _dateMargin ASAP every Open, and _hello groups that slot -
    // left cached on a slot whose tree will never mount, the FIRST ShowDashboard after would add it
    // while its date-shed parent still held it (RUNTIME A on 1.15.59, stale build).
    void DropCachedSurfaces()
    {
        Release(_wxHost);
        _wxHost = null;
        Release(_hello);
        _hello = null;
        Release(_dashScroll);
        _dashScroll = null;
        // Nulling the slots is what makes the next RenderDashboard build a new tree instead of
        // painting into the old one.
        _slotHello = _slotKpi = _slotAppt = _slotChart = _slotUnpaid = _slotBook = _slotRecent = _slotApproved = null;
    }
    // v1.28-alpha commit 1/3: one attach path - TreeGuard owns the detach order
    void Mount(Control page)
    {
        // Without a host, nothing is mounted and no error is raised.
        if (_host == null) return;
        // TreeGuard names the NODE being attached - another _host child with this control as an
        // ancestor is invisible (dashboard widget groups), the reported blind spot.
        Release(page);
        // The old page leaves before the new one goes in.
        _host.Children.Clear();
        try { _host.Children.Add(page); }
        catch (InvalidOperationException ex) when (ParentClash(ex))
        {
            // The old tree will never mount again - nothing cached may leak into the rebuild
            Release(page);
            DropCachedSurfaces();
            _host.Children.Clear();
            _host.Children.Add(page);
        }
    }

    // THE DASHBOARD - one tree, seven slots, repainted in place (TreeGuard).
    // The slots are Borders and Borders hold one child, so a column cannot be slotted into a column: every
    // repaint hands a slot a control its old child was moved OUT of.  Nothing is reparented WITHIN a column -
    // the day/week tab columns are the pattern this proves.  The weather host and the charts stay where they
    // are across refreshes, so ArrangeOverride's settle armour keeps applying; when the tree leaves, a day's
    // settle latched between _wxHost (detached) and its ScrollViewer would make the next parent mount THROW,
    // so everything long-lived is Released out of the tree on unmount and again on remount (TreeGuard #31).
    void RenderDashboard(JsonElement data)
    {
        // one build at a time: a second build adopted by the base's deferred second pass can still
        // be waiting when the next load's finishes - a rebuild unhooks the children's measure inputs,
        // and the adoption that remains clears their measured size (RUNTIME A).  Any completing load
        // rebuilds from its own latest data, so a skipped build loses nothing.
        if (_host == null || _dashBuilding) return;
        // Reset in the finally, so a throwing build does not lock out every later render.
        _dashBuilding = true;
        try
        {
            // Rebuild when there is no tree, when the tree is no longer in _host because another
            // screen was mounted, or when DropCachedSurfaces cleared the slots.
            if (_dashScroll == null || !_host.Children.Contains(_dashScroll) || _slotAppt == null)
            {
                var column = new StackPanel { Spacing = 8 };
                _slotHello = new Border();
                _slotKpi = new Border();
                _slotAppt = new Border();
                _slotChart = new Border();
                _slotUnpaid = new Border();
                _slotBook = new Border();
                _slotRecent = new Border();
                _slotApproved = new Border();
                // Empty signatures plus empty slots mean every slot paints on this first fill.
                _sigHello = _sigKpi = _sigAppt = _sigChart = _sigUnpaid = _sigBook = _sigRecent = _sigApproved = "";
                column.Children.Add(_slotHello);

                // the weather strip carries its content over from the previous tree
                var wx = new Border { IsVisible = false, ClipToBounds = true };
                if (_wxHost?.Child != null)
                {
                    var kept = _wxHost.Child;
                    // The kept child leaves the old host before it goes into the new one; a
                    // control has one visual parent, and assigning it while the old Border still
                    // owns it throws.
                    _wxHost.Child = null;
                    wx.Child = kept;
                    wx.IsVisible = true;
                }
                // The old host is released and replaced; from here on, _wxHost points at the
                // wrapper inside the new column.
                Release(_wxHost);
                _wxHost = wx;
                column.Children.Add(wx);
                column.Children.Add(_slotKpi);

                var middle = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), MinHeight = 520 };
                _slotChart.Margin = new Thickness(8, 0, 0, 0);
                _slotAppt.VerticalAlignment = VerticalAlignment.Stretch;
                _slotChart.VerticalAlignment = VerticalAlignment.Stretch;
                Grid.SetColumn(_slotAppt, 0);
                Grid.SetColumn(_slotChart, 1);
                middle.Children.Add(_slotAppt);
                middle.Children.Add(_slotChart);
                column.Children.Add(middle);

                var money = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
                _slotBook.Margin = new Thickness(8, 0, 0, 0);
                Grid.SetColumn(_slotUnpaid, 0);
                Grid.SetColumn(_slotBook, 1);
                money.Children.Add(_slotUnpaid);
                money.Children.Add(_slotBook);
                column.Children.Add(money);

                var latest = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
                _slotApproved.Margin = new Thickness(8, 0, 0, 0);
                Grid.SetColumn(_slotRecent, 0);
                Grid.SetColumn(_slotApproved, 1);
                latest.Children.Add(_slotRecent);
                latest.Children.Add(_slotApproved);
                column.Children.Add(latest);

                _dashScroll = new ScrollViewer
                {
                    Content = column,
                    Background = BrushOf("#F3F4F6"),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    Padding = new Thickness(2, 2, 16, 10),
                };
                Mount(_dashScroll);
                // Posted, not called: it runs only after this method returns, once FillDashSlots
                // has filled the slots.
                Dispatcher.UIThread.Post(ParkMinis, DispatcherPriority.Loaded);
            }
            FillDashSlots(data);
        }
        finally { _dashBuilding = false; }
    }

    // each slot repaints only when its own signature moved
    void FillDashSlots(JsonElement data)
    {
        // All eight slots have to exist. DropCachedSurfaces nulls them, including when Mount's
        // retry runs it, and then nothing paints until RenderDashboard builds a fresh tree.
        if (_slotHello == null || _slotKpi == null || _slotAppt == null || _slotChart == null
            || _slotUnpaid == null || _slotBook == null || _slotRecent == null || _slotApproved == null) return;
        PaintSlot(_slotHello, HelloSig(data), ref _sigHello, () => DashHello(data));
        // The KPI, unpaid, bookings, recent and approved slots key on their raw JSON only. Hello,
        // appointments and chart add local state, so those also repaint when that state changes.
        PaintSlot(_slotKpi, DashRaw(data, "kpis"), ref _sigKpi, () => KpiStrip(JsonFields.List(data, "kpis")));
        PaintSlot(_slotAppt, ApptSig(data), ref _sigAppt, () => ApptCard(data));
        PaintSlot(_slotChart, ChartSig(data), ref _sigChart, () => ChartCard(data));
        PaintSlot(_slotUnpaid, DashRaw(data, "unpaid"), ref _sigUnpaid,
            () => ListCard("Unpaid invoices", "Collections", 0xE7BA, "#D97706", JsonFields.List(data, "unpaid"), true, "collections"));
        PaintSlot(_slotBook, DashRaw(data, "bookings"), ref _sigBook,
            () => BookCard("Pending bookings", 0xE8A5, "#0284C7", JsonFields.List(data, "bookings"), "bookings", false));
        PaintSlot(_slotRecent, DashRaw(data, "recent"), ref _sigRecent,
            () => ListCard("Recent invoices", null, 0xE8A5, "#7C3AED", JsonFields.List(data, "recent"), false, "accounting"));
        PaintSlot(_slotApproved, DashRaw(data, "approved"), ref _sigApproved,
            () => BookCard("Recently approved", 0xE73E, "#059669", JsonFields.List(data, "approved"), "bookings", true));
        // The status line is rewritten on every fill, even when no slot repainted.
        if (_status != null) _status.Text = WithStatus(JsonFields.S(data, "date_label"));
    }

    // one signature for the greeting line - the topbar date changes every minute, the greeting does not
    string HelloSig(JsonElement data)
    {
        // Greeting bucket: before 12 is "m", 12 to 16 is "a", 17 on is "e", e.g. 16:59 gives "a"
        // and 17:00 gives "e".
        int hour = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Zone()).Hour;
        string part = hour < 12 ? "m" : hour < 17 ? "a" : "e";
        return part + "|" + _companyName + "|" + JsonFields.S(data, "date_label");
    }

    // The appointments card and the chart column show "today" off the server clock (yesterday when the server is
    // between midnight and 4 AM); everything else on the dashboard labels back off a picked date - so the
    // appointments signature carries "today", and a picked date parks the card's own back arrow dead.
    string ApptSig(JsonElement data) => _dashDate + "|" + _today + "|" + (_hideCxl ? "1" : "0") + "|" + JsonFields.S(data, "date_label") + "|" + DashRaw(data, "appointments");
    /// <summary>
    /// Lists are joined with U+001F, so a comma or pipe inside a label cannot make two lists look
    /// alike. Values use the invariant culture, so 1.5 always reads "1.5".
    /// </summary>
    string ChartSig(JsonElement data) =>
        _revMonths + "|" + _cleanShift + "|" +
        (_cleanLabels != null ? string.Join('\u001F', _cleanLabels) : "") + "|" +
        (_cleanValues != null ? string.Join('\u001F', _cleanValues.Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture))) : "") + "|" +
        DashRaw(data, "charts");

    // one id for the whole dashboard document, to the second - two loads can carry identical widget JSON
    // while the topbar date between them moved on, and a stale token fails the back side's freshness check
    string DashStamp(JsonElement data) => HelloSig(data) + "\n" + DashRaw(data, "kpis") + "\n" + ApptSig(data) + "\n" + ChartSig(data) + "\n" + DashRaw(data, "unpaid") + "\n" + DashRaw(data, "bookings") + "\n" + DashRaw(data, "recent") + "\n" + DashRaw(data, "approved");
    /// <summary>
    /// False while the greeting slot is empty, so a dashboard that was never painted never counts
    /// as the same.
    /// </summary>
    bool DashSame(JsonElement data) =>
        _slotHello?.Child != null && HelloSig(data) == _sigHello && DashRaw(data, "kpis") == _sigKpi && ApptSig(data) == _sigAppt
        && ChartSig(data) == _sigChart && DashRaw(data, "unpaid") == _sigUnpaid && DashRaw(data, "bookings") == _sigBook
        && DashRaw(data, "recent") == _sigRecent && DashRaw(data, "approved") == _sigApproved;

    static string VersionTag()
    {
        // Falls back to "1.28" when the attribute is missing. "alpha-" is stripped, so "alpha-3"
        // gives "v a3".
        var raw = (Attribute.GetCustomAttribute(System.Reflection.Assembly.GetExecutingAssembly(), typeof(System.Reflection.AssemblyInformationalVersionAttribute)) as System.Reflection.AssemblyInformationalVersionAttribute)?.InformationalVersion ?? "1.28";
        return "v a" + raw.Replace("alpha-", "").Trim();
    }
}
