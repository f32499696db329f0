/*
 * Builds the gift-card detail card with its customer and revoke actions, sends page posts through
 * the API, and drives the Help menu, its update indicator and the About sheet. ProbeUpdate writes
 * the shared fields _updateKnown, _updateNewer, _updateChannel and _updateCheckedUtc.
 * ApplyUpdateGlow reads them to restyle the help ball, show or hide the update pill, and start or
 * stop the _helpPulse timer. HelpBall and UpdatePill must have run first, or the glow work on
 * those controls is skipped. The Help menu probes again when no result is known or the last one is
 * over two minutes old, and RevokeGift confirms, posts through QuickPost and redraws the gift
 * desk.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using HarmonyLib;
using SkiaSharp;
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Avalonia.Platform;
using Avalonia.Media.Immutable;

namespace WelriNex;

public partial class MainWindow
{
    /// <summary>
    /// Returns a bordered side card for the row at _giftPick in _giftRows, or a prompt card when no
    /// valid row is picked.
    /// </summary>
    Avalonia.Controls.Control GiftDetail()
    {
        var box = new StackPanel { Spacing = 8 };
        box.Children.Add(new TextBlock { Text = "Card details", FontSize = 15, FontWeight = FontWeight.Black, Foreground = BrushOf("#0F172A") });
        // Any index outside _giftRows, such as a negative pick, takes this branch, so the indexer
        // below never goes out of range.
        if (_giftPick < 0 || _giftPick >= _giftRows.Count)
        {
            box.Children.Add(new TextBlock { Text = "Select a gift card to see who bought it, who it is for, dates, and the linked customer profile.", TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = BrushOf("#64748B") });
            return new Border { Background = Brushes.White, BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(14), Padding = new Thickness(14), Child = box };
        }
        var r = _giftRows[_giftPick];
        box.Children.Add(new TextBlock { Text = "GIFT CARD", FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#94A3B8") });
        box.Children.Add(new TextBlock { Text = JsonFields.S(r, "code"), FontSize = 18, FontWeight = FontWeight.Black, Foreground = BrushOf("#1E1B4B"), TextWrapping = TextWrapping.Wrap });
        box.Children.Add(new TextBlock { Text = Money0(JsonFields.D(r, "amount")), FontSize = 22, FontWeight = FontWeight.Black, Foreground = BrushOf("#0F172A") });
        box.Children.Add(GiftPill(JsonFields.S(r, "status"), JsonFields.I(r, "expired") == 1));
        // Local helper that appends a two-column row: a 96-pixel label column and a wrapping value
        // column. A null, empty or whitespace value shows an em dash.
        void kv(string k, string v) { box.Children.Add(new Grid { ColumnDefinitions = new ColumnDefinitions("96,*"), Children = { new TextBlock { Text = k, FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#94A3B8") }, new TextBlock { Text = string.IsNullOrWhiteSpace(v) ? "—" : v, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#0F172A"), TextWrapping = TextWrapping.Wrap } } }); }
        kv("Purchased", ShortDate(JsonFields.S(r, "purchased")));
        // The "(12 months)" note is added whenever the raw expires field is non-empty; it is fixed
        // text and is not computed from the purchase and expiry dates.
        kv("Expires", ShortDate(JsonFields.S(r, "expires")) + ((JsonFields.S(r, "expires") ?? "").Length > 0 ? "  (12 months)" : ""));
        kv("Amount", Money(JsonFields.D(r, "amount")));
        // Amounts of 0.009 or less count as nothing posted. For example, 0.005 falls through to
        // the status test, where a status of "credited" in any letter case reads as linked credit.
        var posted = JsonFields.D(r, "credited");
        kv("Posted", posted > 0.009 ? Money(posted) + " posted to the customer account" : JsonFields.S(r, "status").Equals("credited", StringComparison.OrdinalIgnoreCase) ? "Linked as account credit" : "Not posted yet");
        kv("For", JsonFields.S(r, "recipient"));
        kv("Email", JsonFields.S(r, "recipient_email"));
        kv("Phone", JsonFields.S(r, "recipient_phone"));
        kv("Address", JsonFields.S(r, "address"));
        kv("Bought by", JsonFields.S(r, "payer"));
        kv("Buyer email", JsonFields.S(r, "payer_email"));
        // The client id is first parsed from its text form, and the integer reader is used only
        // when that leaves a value below 1. Either way, only a positive id gets the open-customer
        // button.
        int cid = 0; int.TryParse(JsonFields.S(r, "client_id"), out cid); if (cid < 1) cid = JsonFields.I(r, "client_id");
        if (cid > 0)
        {
            var open = new Button { Content = "Open customer · Credits", Background = BrushOf("#6D28D9"), Foreground = Brushes.White, FontWeight = FontWeight.Bold, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 8), HorizontalAlignment = HorizontalAlignment.Stretch };
            // The handler captures cid and passes the "Pay/Cred/Gift" argument, so the editor
            // opens for this card's customer.
            open.Click += async (s, e) => await OpenClientEditor(cid, "Pay/Cred/Gift");
            box.Children.Add(open);
        }
        else box.Children.Add(new TextBlock { Text = "No customer profile is linked to this card yet.", TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = BrushOf("#64748B") });
        // Only office admins get the revoke button.
        if (OfficeAdmin())
        {
            // The id and code are copied now, so a later click revokes this row even if the
            // selection has moved.
            int gid = JsonFields.I(r, "id"); string gc = JsonFields.S(r, "code");
            var rev = new Button { Content = "× Revoke card", Background = BrushOf("#BE123C"), Foreground = Brushes.White, FontWeight = FontWeight.Bold, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 8), HorizontalAlignment = HorizontalAlignment.Stretch };
            rev.Click += async (s, e) => await RevokeGift(gid, gc);
            box.Children.Add(rev);
        }
        return new Border { Background = Brushes.White, BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(14), Padding = new Thickness(14), Child = box };
    }


    // The gift-card page's post goes to the gift action, the page's own "action" verb as the op; any
    // other page keeps its route. A refusal comes back as {"error": ...}, which is what callers read.
    async System.Threading.Tasks.Task<JsonElement> QuickPost(string page, object body)
    {
        // Body properties become a mutable key set, so the gift route below can rename a key
        // before sending.
        var keys = MvApi.Keys(body);
        try
        {
            // Every page except "gift-cards" is posted to its own route unchanged.
            if (page != "gift-cards") return await _api.PostApp(page, keys);
            // If the body has no "action" key, no "op" is added and the keys go to the gift call
            // as they are.
            if (keys.Remove("action", out var verb)) keys["op"] = verb;
            return await _api.Call("gift", keys);
        }
        catch (MvAuthException ex) { return JsonSerializer.SerializeToElement(new { error = ex.Message }); }
    }

    // The web form's anti-forgery value is the signed-in session's token here.
    string CsrfToken() => _api.Token;

    /// <summary>
    /// Asks for confirmation, posts a revoke for the card and reports the outcome in a toast.
    /// </summary>
    async System.Threading.Tasks.Task RevokeGift(int id, string code)
    {
        // Ids of zero or below are ignored without asking.
        if (id <= 0) return;
        if (!await ConfirmAsync("Revoke " + code + "?", "Revoking disables the code for new purchases. Cards that were already bought are not changed.")) return;
        // The verb travels as "action"; QuickPost turns it into "op" for the gift call.
        var b = new { action = "revoke", csrf = CsrfToken(), id = id };
        var r = await QuickPost("gift-cards", b);
        // Any "error" property counts as a refusal, including the one QuickPost builds from an
        // auth failure; the desk is then not redrawn.
        if (r.TryGetProperty("error", out _)) { Toast("Could not revoke: " + JsonFields.S(r, "error"), true); return; }
        Toast("Gift card revoked");
        // Redraws the gift desk so the list shows the revoked card.
        await RenderGiftDesk();
    }

    // --- Help menu: gold-shimmer glow when an update is waiting ---
    Control HelpBall()
    {
        // Kept in a field because ApplyUpdateGlow and OnHelpPulse restyle this border in place.
        _helpGlow = new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
            Background = Brushes.White,
            BorderBrush = BrushOf("#6D28D9"), BorderThickness = new Thickness(1.5),
            BoxShadow = BoxShadows.Parse("0 1 3 0 #33000000"), // resting shadow like other header buttons
            Child = new TextBlock
            {
                Text = "?", FontSize = 16, FontWeight = FontWeight.Black,
                Foreground = BrushOf("#6D28D9"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -1, 0, 0),
            },
        };
        // Kept in a field so OpenHelpMenu can anchor the popup on it and detect a second click.
        _helpBtn = new Button
        {
            Classes = { "quiet" },
            Width = 34, Height = 34, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(17),
            Cursor = new Cursor(StandardCursorType.Hand), FocusAdorner = null,
            Content = _helpGlow,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
        };
        ToolTip.SetTip(_helpBtn, "Help");
        _helpBtn.Click += (_, _) => OpenHelpMenu();
        return _helpBtn;
    }

    /// <summary>
    /// Builds and shows the Help popup with About, Changelog and update entries.
    /// </summary>
    void OpenHelpMenu()
    {
        if (_helpBtn == null) return;
        // A click while this button's popup is open closes it, so the button toggles.
        if (_pop != null && _pop.IsOpen && ReferenceEquals(_pop.PlacementTarget, _helpBtn)) { ClosePop(); return; }
        // The probe is not awaited. This menu is built from the current _updateNewer, and a
        // changed result only reaches the glow, not this menu's item. For example, a check made
        // three minutes ago triggers a new probe.
        if (!_updateKnown || (DateTime.UtcNow - _updateCheckedUtc) > TimeSpan.FromMinutes(2)) _ = ProbeUpdate();

        var box = new StackPanel { Width = 248, Spacing = 2 };
        var about = new Button { Classes = { "menu" }, Content = "About" };
        about.Click += (_, _) => { ClosePop(); ShowAbout(); };
        box.Children.Add(about);
        var changes = new Button { Classes = { "menu" }, Content = "Changelog" };
        ToolTip.SetTip(changes, "What the waiting update includes");
        changes.Click += (_, _) => { ClosePop(); ShowChangelog(); };
        box.Children.Add(changes);
        box.Children.Add(UpdateMenuItem());
        ShowMenu(_helpBtn, box, PlacementMode.BottomEdgeAlignedRight);
    }

    /// <summary>
    /// Returns a plain "Check for updates" item, or a blinking gold one when _updateNewer says a
    /// newer build exists.
    /// </summary>
    Button UpdateMenuItem()
    {
        if (!_updateNewer)
        {
            var plain = new Button { Classes = { "menu" }, Content = "Check for updates" };
            ToolTip.SetTip(plain, "See if a newer WelriNex is on the server");
            // RunUpdate's result is not awaited here.
            plain.Click += (_, _) => { ClosePop(); RunUpdate(); };
            return plain;
        }
        var label = new TextBlock
        {
            Text = "Check for updates", FontWeight = FontWeight.Bold,
            Foreground = BrushOf("#92400E"), VerticalAlignment = VerticalAlignment.Center,
        };
        var check = new Button
        {
            Classes = { "quiet" },
            Background = BrushOf("#FDE68A"), BorderBrush = BrushOf("#F59E0B"), BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 7),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand), FocusAdorner = null,
            Content = label,
        };
        ToolTip.SetTip(check, "Updated version " + _updateChannel + " available. Click to download.");
        ToolTip.SetShowDelay(check, 150);
        // Each 520 ms tick bumps the counter. Even ticks use the bright colours and odd ticks the
        // pale ones, so one blink cycle takes 1040 ms.
        int tick = 0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(520) };
        timer.Tick += (_, _) =>
        {
            bool hot = ++tick % 2 == 0;
            check.Background = BrushOf(hot ? "#FBBF24" : "#FDE68A");
            check.BorderBrush = BrushOf(hot ? "#D97706" : "#F59E0B");
            label.Foreground = BrushOf(hot ? "#78350F" : "#92400E");
        };
        timer.Start();
        // Stopping the timer when the item leaves the visual tree ends the blink once the popup
        // closes.
        check.DetachedFromVisualTree += (_, _) => timer.Stop();
        check.Click += (_, _) => { timer.Stop(); ClosePop(); RunUpdate(); };
        return check;
    }

    /// <summary>
    /// Asks the server whether a newer build exists and records the answer in the shared update
    /// fields.
    /// </summary>
    async Task ProbeUpdate()
    {
        try
        {
            // The probe names the build it runs, so the server can say whether its newest is newer.
            var j = await Session.Http.GetAsync("/api/update?version=" + Uri.EscapeDataString(LocalBuild()));
            // The old flag is compared before it is overwritten, so the glow is reapplied only
            // when the answer flips.
            var changed = _updateNewer != JsonFields.B(j, "newer");
            _updateKnown = true;
            _updateNewer = JsonFields.B(j, "newer");
            // With no channel text, the label falls back to "latest" times 1000, truncated. For
            // example, a latest of 2.5 gives "2500".
            _updateChannel = (JsonFields.S(j, "channel") is { Length: > 0 } ch) ? ch : ((int)(JsonFields.D(j, "latest") * 1000)).ToString();
            _updateCheckedUtc = DateTime.UtcNow;
            if (changed) ApplyUpdateGlow();
        }
        catch { /* update endpoint silent on failure */ }
    }

    /// <summary>
    /// Switches the help ball, tooltip, update pill and footer between the resting look and the
    /// pulsing update look.
    /// </summary>
    void ApplyUpdateGlow()
    {
        // Nothing happens until HelpBall has created the glow border.
        if (_helpGlow == null) return;
        // Stops the pulse and restores the same styling HelpBall applies at creation.
        if (!_updateNewer)
        {
            _helpPulse?.Stop();
            _helpGlow.BorderBrush = BrushOf("#6D28D9");
            _helpGlow.BorderThickness = new Thickness(1.5);
            _helpGlow.Background = Brushes.White;
            _helpGlow.BoxShadow = BoxShadows.Parse("0 1 3 0 #33000000"); // resting shadow like other header buttons
            if (_helpBtn != null) ToolTip.SetTip(_helpBtn, "Help");
            if (_updatePill != null) _updatePill.IsVisible = false;
            // FitFoot is re-run on the footer grid after the pill is hidden or shown.
            if (_footGrid != null) FitFoot(_footGrid);
            return;
        }
        if (_helpBtn != null) ToolTip.SetTip(_helpBtn, "Help — an update is available");
        if (_updatePill != null) _updatePill.IsVisible = true;
        if (_footGrid != null) FitFoot(_footGrid);
        // The timer is created once and reused across calls.
        _helpPulse ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(640) };
        _helpPulse.Stop();
        // Removing the handler before adding it keeps exactly one OnHelpPulse subscription,
        // however often this runs.
        _helpPulse.Tick -= OnHelpPulse;
        _helpPulse.Tick += OnHelpPulse;
        _helpPulse.Start();
    }

    /// <summary>
    /// Timer tick that swaps the help ball and pill between a pale and a bright gold look.
    /// </summary>
    void OnHelpPulse(object sender, EventArgs e)
    {
        // Ticks that arrive after the update flag is cleared do nothing.
        if (_helpGlow == null || !_updateNewer) return;
        _helpPulseTick++;
        // Even counts use the bright look, so each look lasts one 640 ms tick.
        bool hot = (_helpPulseTick % 2) == 0;
        _helpGlow.BorderBrush = BrushOf(hot ? "#F59E0B" : "#FDE68A");
        _helpGlow.BorderThickness = new Thickness(hot ? 2.5 : 1.5);
        _helpGlow.Background = BrushOf(hot ? "#FFFBEB" : "#FFFFFF");
        _helpGlow.BoxShadow = BoxShadows.Parse(hot ? "0 0 14 3 #AAF59E0B" : "0 0 6 0 #66FBBF24");
        if (_updatePill != null)
        {
            // Visibility is set again on every tick, so the pill stays shown while the pulse runs.
            _updatePill.IsVisible = true;
            _updatePill.Background = BrushOf(hot ? "#FBBF24" : "#FDE68A");
            _updatePill.BorderBrush = BrushOf(hot ? "#D97706" : "#F59E0B");
            _updatePill.BoxShadow = BoxShadows.Parse(hot ? "0 0 10 2 #66F59E0B" : "0 0 0 0 #00000000");
        }
        // FitFoot is re-run on every tick, after the pill's border and shadow change.
        if (_footGrid != null) FitFoot(_footGrid);
    }

    /// <summary>
    /// Creates the hidden "Update available" pill and keeps it in _updatePill for ApplyUpdateGlow
    /// and OnHelpPulse.
    /// </summary>
    Border UpdatePill()
    {
        // The pill starts hidden, and ApplyUpdateGlow shows it once a newer build is reported.
        _updatePill = new Border
        {
            IsVisible = false,
            Background = Brushes.White, BorderBrush = Brushes.White, BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(5, 1), Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            BoxShadow = BoxShadows.Parse("0 0 12 3 #E6FFFFFF"),
            Child = new StackPanel { Spacing = -1, Children = {
                new TextBlock { Text = "Update", FontSize = 8, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827"), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center },
                new TextBlock { Text = "available", FontSize = 8, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827"), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center },
            } },
        };
        // Only a left press starts the update. Marking the event handled keeps the press from
        // reaching parent controls.
        _updatePill.PointerPressed += (s, e) => { if (e.GetCurrentPoint(_updatePill).Properties.IsLeftButtonPressed) { e.Handled = true; _ = RunUpdate(); } };
        return _updatePill;
    }

    /// <summary>
    /// Shows the About sheet with the channel, build and file version, system facts and the running
    /// path.
    /// </summary>
    void ShowAbout()
    {
        string channel = LocalChannel();
        // ProcessPath can be null, and the base directory is used then.
        string runFrom = Environment.ProcessPath ?? AppContext.BaseDirectory;

        // The shortened path is shown on one line, and the tooltip below holds the full path.
        var runFromText = new TextBlock
        {
            Text = ShortenPath(runFrom, 52),
            FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#111827"),
            TextWrapping = Avalonia.Media.TextWrapping.NoWrap,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        ToolTip.SetTip(runFromText, runFrom);
        ToolTip.SetShowDelay(runFromText, 120);

        // These "Reading…" placeholders are handed to FillAbout at the end of this method.
        var computerText = new TextBlock { Text = "Reading…", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#111827"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var cpuText = new TextBlock { Text = "Reading…", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#111827") };
        var ramText = new TextBlock { Text = "Reading…", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#111827") };
        var drivesPanel = new StackPanel { Spacing = 4, Children = { new TextBlock { Text = "Reading…", FontSize = 13, Foreground = BrushOf("#64748B") } } };

        // Without a loaded logo, the header is just the title text.
        var logoHeader = _logo == null
            ? (Control)new TextBlock { Text = "About WelriNex", FontSize = 20, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6D28D9") }
            : new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    new Border
                    {
                        // A 48-pixel white tile with 2 pixels of padding frames the 44-pixel logo.
                        Width = 48, Height = 48, Background = Brushes.White, CornerRadius = new CornerRadius(10), Padding = new Thickness(2),
                        Child = new Avalonia.Controls.Image { Source = _logo, Width = 44, Height = 44 },
                    },
                    new TextBlock { Text = "About WelriNex", FontSize = 20, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6D28D9"), VerticalAlignment = VerticalAlignment.Center },
                },
            };

        var panel = new StackPanel
        {
            Spacing = 10,
            Width = 500,
            Children =
            {
                logoHeader,
                new TextBlock { Text = channel, FontSize = 16, FontWeight = FontWeight.Black, Foreground = BrushOf("#111827") },
                new TextBlock { Text = "Built " + BuildStamp() + "   ·   file " + FileVersionText(), FontSize = 12, Foreground = BrushOf("#475569") },
                Fact("COMPUTER", computerText),
                Fact("CPU LOAD", cpuText),
                Fact("MEMORY", ramText),
                Fact("DRIVES", drivesPanel),
                Fact("INSTALL / RUNNING FROM", runFromText),
            },
        };
        // The 500-wide panel is passed to ShowSheet with a width of 560.
        ShowSheet(panel, 560, true);

        // FillAbout is called only after the sheet is shown, and it receives the placeholder
        // controls.
        FillAbout(computerText, cpuText, ramText, drivesPanel);
    }
}
