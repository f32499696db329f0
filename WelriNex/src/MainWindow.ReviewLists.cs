/*
 * Builds the review-request screen from one JSON payload and starts a send run from the rows the
 * user ticks. PaintReviewLists rebuilds the site chips and the ready, hidden and requested panels.
 * While doing so it refills _revSitePicks and _revPicks with each checkbox paired to its id.
 * SendSelected reads only those two pick lists, so it acts on whatever the most recent paint
 * produced. The deep-link fields _revOnly and _revName narrow the ready list and pre-tick the
 * matched person. StartReviewQueue turns the chosen ids and sites into a RevQueue, saves it and
 * then opens the first person through Guard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Repaints every review panel from data; rebuildSites controls whether the site chips and
    /// their picks are recreated or left as they were with their current ticks.
    /// </summary>
    void PaintReviewLists(JsonElement data, bool rebuildSites)
    {
        var ready = JsonFields.List(data, "ready");
        var requested = JsonFields.List(data, "requested");
        var hidden = JsonFields.List(data, "hidden");
        // Deep links by client id or by name: filter the lists to that
        // person and pre-tick them.
        var revMatched = false;
        // In deep-link mode the id filter runs first and the name filter may then narrow its
        // result further; revMatched records whether either filter found anyone.
        if (_revOnly.Length > 0 || _revName.Length > 0)
        {
            var focus = ready;
            if (_revOnly.Length > 0)
            {
                // A row matches when either its id or its client_id equals the requested id.
                var byId = ready.Where(r => JsonFields.S(r, "id") == _revOnly
                                            || JsonFields.S(r, "client_id") == _revOnly).ToList();
                if (byId.Count > 0) { focus = byId; revMatched = true; }
            }
            // The name filter runs when no id was given or when the id left anything other than
            // exactly one row; if the id matched nothing, focus is still the whole ready list, so
            // the name is searched across everyone.
            if (_revOnly.Length == 0 || focus.Count != 1)
            {
                if (_revName.Length > 0)
                {
                    // Collapses one pass of double spaces and lowercases, so "Ann  Lee" becomes
                    // "ann lee"; the row names are only lowercased.
                    var needle = _revName.ToLowerInvariant().Replace("  ", " ").Trim();
                    var byName = focus.Where(r =>
                    {
                        var nm = JsonFields.S(r, "name").ToLowerInvariant();
                        // Matching is containment in either direction, so a needle of "ann"
                        // matches "ann lee" and a needle of "ann lee" matches a row named "ann"; a
                        // row with an empty name is contained in any needle and also matches.
                        return nm == needle || nm.Contains(needle) || needle.Contains(nm);
                    }).ToList();
                    if (byName.Count > 0) { focus = byName; revMatched = true; }
                }
            }
            // Even when nothing matched, deep-link mode empties the requested and hidden lists, so
            // those panels and their counts show zero while the ready list stays unfiltered.
            ready = focus;
            requested = new List<JsonElement>();
            hidden = new List<JsonElement>();
        }
        // The counts are taken after the deep-link filter, so they reflect what is displayed
        // rather than the full payload.
        if (_revReadyN != null) _revReadyN.Text = "(" + ready.Count + ")";
        if (_revReqN != null) _revReqN.Text = "(" + requested.Count + ")";

        // Review sites.
        if (rebuildSites && _revSites != null)
        {
            // The chips and _revSitePicks are cleared together so each pick always corresponds to
            // a chip on screen.
            _revSites.Children.Clear();
            _revSitePicks.Clear();
            var sources = JsonFields.List(data, "sources");
            if (sources.Count == 0)
                _revSites.Children.Add(new TextBlock
                {
                    Text = "No review sites yet. Click Manage review URLs.",
                    FontSize = 14, Foreground = BrushOf("#64748B"),
                    Margin = new Thickness(0, 4),
                });
            foreach (var s in sources)
            {
                var id = JsonFields.I(s, "id");
                var has = JsonFields.S(s, "url").Trim().Length > 0;
                // A site is ticked only when it is both active and has a non-blank URL; a site
                // without a URL gets a disabled checkbox and can never be ticked.
                var on = JsonFields.B(s, "active") && has;
                var cb = new CheckBox
                {
                    IsChecked = on,
                    IsEnabled = has,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                _revSitePicks.Add((id, cb));
                var chip = new Border
                {
                    Background = BrushOf("#FAF5FF"),
                    BorderBrush = BrushOf("#C4B5FD"),
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(999),
                    Padding = new Thickness(10, 5),
                    Margin = new Thickness(0, 0, 8, 8),
                    Opacity = on ? 1 : 0.45,
                };
                var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                inner.Children.Add(cb);
                inner.Children.Add(RevMark(JsonFields.S(s, "icon")));
                inner.Children.Add(new TextBlock
                {
                    Text = JsonFields.S(s, "name"), FontSize = 12, FontWeight = FontWeight.Bold,
                    Foreground = BrushOf("#4C1D95"), VerticalAlignment = VerticalAlignment.Center,
                });
                chip.Child = inner;
                if (!on) chip.BorderBrush = BrushOf("#C4B5FD");
                if (!has)
                    ((StackPanel)chip.Child).Children.Add(new TextBlock
                    {
                        Text = "no URL", FontSize = 10, Foreground = BrushOf("#E11D48"),
                        VerticalAlignment = VerticalAlignment.Center,
                    });
                _revSites.Children.Add(chip);
            }
            _revSitesBuilt = true;
        }

        // The site section above still runs when the list panels are missing; only the people
        // lists are skipped.
        if (_revReady == null || _revSent == null || _revHidden == null) return;

        // READY — people not yet asked.
        _revReady.Children.Clear();
        // Rebuilding _revPicks discards any ticks from the previous paint, because the new
        // checkboxes start unticked.
        _revPicks.Clear();
        if (ready.Count == 0)
            _revReady.Children.Add(new TextBlock
            {
                Text = "Everyone with an email has already been asked — or add customers first.",
                FontSize = 14, Foreground = BrushOf("#64748B"),
                Margin = new Thickness(16), HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            });
        foreach (var r in ready)
        {
            // The id falls back to client_id and stays empty if both are missing; SendSelected
            // would still send that empty id if its box were ticked.
            var id = JsonFields.S(r, "id"); if (id.Length == 0) id = JsonFields.S(r, "client_id");
            var em = JsonFields.S(r, "email").Trim();
            var cb = new CheckBox
            {
                IsEnabled = em.Length > 0,
                VerticalAlignment = VerticalAlignment.Center,
            };
            if (em.Length == 0)
                ToolTip.SetTip(cb, "No email");
            // HasEmail is stored alongside the checkbox so the deep-link pre-tick can skip people
            // who cannot be emailed.
            _revPicks.Add((id, cb, em.Length > 0));
            var line = new TextBlock
            {
                FontSize = 12, TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            line.Inlines!.Add(new Run(JsonFields.S(r, "name"))
                { FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A") });
            if (em.Length > 0)
                line.Inlines!.Add(new Run("  " + em) { Foreground = BrushOf("#64748B") });
            else
                line.Inlines!.Add(new Run("  no email")
                    { Foreground = BrushOf("#F43F5E"), FontSize = 11 });
            if (JsonFields.S(r, "city").Length > 0)
                line.Inlines!.Add(new Run("  ·  " + JsonFields.S(r, "city"))
                    { Foreground = BrushOf("#94A3B8") });
            var hide = new Button
            {
                Background = Brushes.White,
                BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Height = 28,
                Padding = new Thickness(6, 0),
                Content = new TextBlock
                {
                    Text = "Hide", FontSize = 10, FontWeight = FontWeight.Black,
                    Foreground = BrushOf("#64748B"),
                },
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(hide,
                "Never send this person a review request. Their customer record stays — they are only hidden from this list.");
            // Each row gets its own ReadyRow holding that row's id, so the click hides the correct
            // person.
            hide.Click += new ReadyRow { cid = id, Owner = this }.OnHideClick;
            var one = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(8, 4),
            };
            one.Children.Add(cb);
            Grid.SetColumn(line, 1);
            line.VerticalAlignment = VerticalAlignment.Center;
            line.Margin = new Thickness(6, 0);
            one.Children.Add(line);
            Grid.SetColumn(hide, 2);
            one.Children.Add(hide);
            var rowBorder = new Border
            {
                BorderBrush = BrushOf("#EDE9FE"), BorderThickness = new Thickness(0, 0, 0, 1),
                Child = one,
            };
            rowBorder.PointerEntered += (_, _) =>
                rowBorder.Background = BrushOf("#F5F3FF");
            rowBorder.PointerExited += (_, _) =>
                rowBorder.Background = null;
            _revReady.Children.Add(rowBorder);
        }
        // _revQuiet is raised around the programmatic ticks and search text and lowered right
        // after them.
        if (_revOnly.Length > 0 || _revName.Length > 0)
        {
            // Deep-linked request: pre-tick the named person.
            _revQuiet = true;
            // Pre-ticking happens only when a filter actually matched, and only for rows that have
            // an email.
            foreach (var p in _revPicks)
                if (p.HasEmail && revMatched) p.Cb.IsChecked = true;
            // The search box is set to the first ready row's name even when nothing matched, in
            // which case that is simply the first person in the full list.
            if (_revSearch != null && ready.Count > 0)
            {
                _revSearch.Text = JsonFields.S(ready[0], "name");
                // _revQuery mirrors the search text, using an empty string if the box returns
                // null.
                _revQuery = _revSearch.Text ?? "";
            }
            _revQuiet = false;
        }

        // HIDDEN — never send these.
        if (_revHiddenN != null)
            _revHiddenN.Text = hidden.Count > 0 ? "(" + hidden.Count + ")" : "";
        if (_revHiddenWrap != null)
            _revHiddenWrap.IsVisible = hidden.Count > 0;
        _revHidden.Children.Clear();
        // The hidden list is shown only when the user has it open and it has entries; its wrapper
        // is hidden entirely when the list is empty.
        _revHidden.IsVisible = _revHiddenOpen && hidden.Count > 0;
        foreach (var h in hidden)
        {
            // Hidden rows prefer client_id over id, which is the reverse of the ready rows' order.
            var cid = JsonFields.S(h, "client_id"); if (cid.Length == 0) cid = JsonFields.S(h, "id");
            // When email is blank, hidden_email is used instead.
            var em = JsonFields.S(h, "email"); if (em.Length == 0) em = JsonFields.S(h, "hidden_email");
            var line = new TextBlock
            {
                FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            line.Inlines!.Add(new Run(JsonFields.S(h, "name"))
                { FontWeight = FontWeight.Bold, Foreground = BrushOf("#334155") });
            if (em.Length > 0)
                line.Inlines!.Add(new Run("  " + em) { Foreground = BrushOf("#64748B") });
            var back = RevMini("Unhide");
            ToolTip.SetTip(back, "Show this person in Ready to request again");
            back.Click += new HiddenRow { cid = cid, Owner = this }.OnUnhideClick;
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(8, 4),
            };
            row.Children.Add(line);
            Grid.SetColumn(back, 1);
            row.Children.Add(back);
            _revHidden.Children.Add(new Border
            {
                BorderBrush = BrushOf("#EDE9FE"), BorderThickness = new Thickness(0, 0, 0, 1),
                Child = row,
            });
        }

        // SENT / WAITING.
        _revSent.Children.Clear();
        if (requested.Count == 0)
            _revSent.Children.Add(new TextBlock
            {
                Text = "No requests sent yet.",
                FontSize = 14, Foreground = BrushOf("#64748B"),
                Margin = new Thickness(16), HorizontalAlignment = HorizontalAlignment.Center,
            });
        foreach (var r in requested)
        {
            // Site names are joined with commas after the person's email.
            var sites = JsonFields.Strings(r, "sites");
            var line = new TextBlock
            {
                FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            line.Inlines!.Add(new Run(JsonFields.S(r, "name"))
                { FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A") });
            if (JsonFields.S(r, "email").Length > 0)
                line.Inlines!.Add(new Run("  " + JsonFields.S(r, "email")) { Foreground = BrushOf("#64748B") });
            if (sites.Count > 0)
                line.Inlines!.Add(new Run("  ·  " + string.Join(", ", sites))
                    { Foreground = BrushOf("#94A3B8") });
            // At most the first 16 characters of sent_at are shown, so a longer timestamp string
            // appears cut short.
            var sent = JsonFields.S(r, "sent_at"); if (sent.Length > 16) sent = sent.Substring(0, 16);
            var ask = new TextBlock
            {
                Text = sent, FontSize = 10, FontWeight = FontWeight.Bold,
                Foreground = BrushOf("#047857"), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0),
            };
            var back = RevMini("Back");
            ToolTip.SetTip(back, "Move back to ready");
            var rid = JsonFields.I(r, "request_id");
            var clientId = JsonFields.S(r, "client_id");
            // Move-back needs both the numeric request id and the client id; ConfirmMoveBack
            // receives both through the per-row ReviewActions object.
            back.Click += new ReviewActions { rid = rid, cid = clientId, Owner = this }.ConfirmMoveBack;
            var one = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Margin = new Thickness(8, 4),
            };
            one.Children.Add(line);
            Grid.SetColumn(ask, 1);
            one.Children.Add(ask);
            Grid.SetColumn(back, 2);
            one.Children.Add(back);
            var rowBorder = new Border
            {
                BorderBrush = BrushOf("#EDE9FE"), BorderThickness = new Thickness(0, 0, 0, 1),
                Child = one,
            };
            rowBorder.PointerEntered += (_, _) =>
                rowBorder.Background = BrushOf("#FAF5FF");
            rowBorder.PointerExited += (_, _) =>
                rowBorder.Background = null;
            _revSent.Children.Add(rowBorder);
        }
    }

    /// <summary>
    /// Validates that at least one person and one site are ticked, showing a toast and stopping
    /// otherwise, then starts a multi-person run with the default template.
    /// </summary>
    async Task SendSelected()
    {
        // Only checkboxes explicitly ticked count; IsChecked is nullable, so an indeterminate or
        // null state is treated as unticked.
        var ids = _revPicks.Where(p => p.Cb.IsChecked == true).Select(p => p.Id).ToList();
        if (ids.Count == 0) { Toast("Tick at least one page to request"); return; }
        var sites = _revSitePicks.Where(s => s.Cb.IsChecked == true).Select(s => s.Id).ToList();
        if (sites.Count == 0) { Toast("Choose at least one review page"); return; }
        StartReviewQueue(ids, sites, null, false);
    }

    /// <summary>Start the review run at the first person in the queue.</summary>
    void StartReviewQueue(List<string> ids, List<int> sites, string tpl,
                          bool single)
    {
        // The run always starts at index 0 with no sends counted; a null or whitespace template
        // falls back to "review-20-off".
        _revQ = new RevQueue { Ids = ids, Sites = sites, I = 0,
            Tpl = string.IsNullOrWhiteSpace(tpl) ? "review-20-off" : tpl,
            Sent = 0, Single = single };
        // The queue is saved before the first person is opened, so the stored state already exists
        // when OpenCurrentReview runs.
        RevQueueSave(_revQ);
        Guard(OpenCurrentReview);
    }
}
