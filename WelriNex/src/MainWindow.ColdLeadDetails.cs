/*
 * Builds and refreshes the parts of a cold-lead card from JSON lead, note and script data. The
 * CcOpen passed in holds the card's controls and per-card state such as Status, Tel, Live, Best
 * and the script lists, and each method clears its panels before refilling them, so calling it
 * again repaints in place. ApplyColdLead sets the heading, banners, call button, info rows and
 * actions, and its Live flag decides whether result buttons and actions are shown. PaintColdNotes
 * renders the note history, and FillScriptPicker splits script documents between the picker and a
 * collapsible tips panel.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Threading;
using WelriNex;

namespace WelriNex;

/// <summary>
/// ---- Cold leads. The parked and deleted leads. ----
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Repaints the whole card from one lead object, reading every field through JsonFields and
    /// showing "—" where a value is empty. Status is stored on s first because the meta line,
    /// banners, Restore button and after-hint all depend on it.
    /// </summary>
    private void ApplyColdLead(CcOpen s, JsonElement lead)
    {
        s.Status = JsonFields.S(lead, "status");
        // An empty status counts as "open", which the meta line shows as "Not called" because it
        // matches none of the named states.
        if (s.Status.Length == 0) s.Status = "open";

        s.Title.Text = JsonFields.S(lead, "name");
        s.Win.Title  = JsonFields.S(lead, "name");

        // Optional parts are skipped rather than left blank, so category "Plumber", town "Leeds"
        // and status "called" give "Plumber  ·  Leeds  ·  Called", while a lead with neither gives
        // just "Not called".
        var parts = new List<string>();
        if (JsonFields.S(lead, "category_short").Length > 0) parts.Add(JsonFields.S(lead, "category_short"));
        if (JsonFields.S(lead, "town").Length > 0) parts.Add(JsonFields.S(lead, "town"));
        parts.Add(s.Status == "called" ? "Called" : s.Status == "moved" ? "Moved to Sales"
            : s.Status == "deleted" ? "Deleted" : "Not called");
        s.Meta.Text = string.Join("  ·  ", parts);

        s.Warn.Children.Clear();
        // The "someone else has it open" banner needs an object with a non-empty "by". Minutes
        // below 1, including negatives, read "just now"; 5 reads "5 min ago".
        if (lead.TryGetProperty("working", out var wk) && wk.ValueKind == JsonValueKind.Object
            && JsonFields.S(wk, "by").Length > 0)
        {
            int m = JsonFields.I(wk, "minutes");
            s.Warn.Children.Add(CcBanner(JsonFields.S(wk, "by") + " opened this "
                + (m < 1 ? "just now" : m + " min ago") + ". Check with them before you call.", true));
        }
        if (JsonFields.S(lead, "caution").Length > 0)
            s.Warn.Children.Add(CcBanner("Check first: " + JsonFields.S(lead, "caution"), false));
        if (s.Status == "moved")
            s.Warn.Children.Add(CcBanner("Moved to Sales card #" + JsonFields.I(lead, "moved_to_sales_id")
                + " by " + JsonFields.S(lead, "moved_by") + ".", true));
        if (s.Status == "deleted")
            s.Warn.Children.Add(CcBanner("Deleted by " + JsonFields.S(lead, "deleted_by") + ", "
                + CcWhen(JsonFields.S(lead, "deleted_at")) + ". You can put it back.", false));

        s.CallWrap.Children.Clear();
        // Whether a Call button appears depends on "tel", kept on s, while its label shows the
        // display "phone" field.
        s.Tel = JsonFields.S(lead, "tel");
        if (s.Tel.Length > 0)
        {
            var call = CcBtn((char)0xF095, "Call " + JsonFields.S(lead, "phone"), "#16A34A", "#FFFFFF", "#14532D", true);
            call.HorizontalAlignment = HorizontalAlignment.Stretch;
            // The content CcBtn built is replaced with a white 16-size label so the button reads
            // larger.
            call.Content = CcLabel((char)0xF095, "Call " + JsonFields.S(lead, "phone"), "#FFFFFF", 16);
            // The task CallOut returns is discarded, so the click handler does not wait for it.
            call.Click += (_, _) => _ = CallOut(s);
            s.CallWrap.Children.Add(call);
        }
        else s.CallWrap.Children.Add(CcBanner("No phone number on file. Try the website.", false));

        // ---- Info panel. ----
        s.Info.Children.Clear();
        CcKv(s.Info, "Phone", JsonFields.S(lead, "phone").Length > 0 ? JsonFields.S(lead, "phone") : "—");
        var site = JsonFields.S(lead, "website");
        // With no website, both the label and the open target are empty-derived, so CcKvLink falls
        // back to plain text.
        CcKvLink(s.Info, "Website", site, site.Length > 0 ? ColdHost(site) : "—", site);
        CcKv(s.Info, "Town", JsonFields.S(lead, "town").Length > 0 ? JsonFields.S(lead, "town") : "—");
        CcKv(s.Info, "What they do", JsonFields.S(lead, "description").Length > 0 ? JsonFields.S(lead, "description") : "—");
        CcKv(s.Info, "What to offer", JsonFields.S(lead, "pitch").Length > 0 ? JsonFields.S(lead, "pitch") : "—", true);
        // The "Found on" row needs a source name; without a source_url it renders as text instead
        // of a link.
        if (JsonFields.S(lead, "source").Length > 0)
            CcKvLink(s.Info, "Found on", JsonFields.S(lead, "source_url"), JsonFields.S(lead, "source"), JsonFields.S(lead, "source_url"));
        // Shown only after at least one call, e.g. "3 · last by <name>, <when> (<result>)", with
        // the bracket left off when there is no last result.
        if (JsonFields.I(lead, "call_count") > 0)
            CcKv(s.Info, "Calls", JsonFields.I(lead, "call_count") + " · last by " + JsonFields.S(lead, "last_called_by")
                + ", " + CcWhen(JsonFields.S(lead, "last_called_at"))
                + (JsonFields.S(lead, "last_result").Length > 0 ? " (" + JsonFields.S(lead, "last_result") + ")" : ""));

        // ---- Results. Rendered live only. ----
        bool live = s.Live;
        s.Results.Children.Clear();
        s.Results.IsVisible = live;
        s.AfterHint.IsVisible = live;
        if (live)
        {
            // One button per ResultMap entry, each marking the lead called with that entry's key.
            foreach (var (key, label) in s.ResultMap)
            {
                var b = CcBtn('\0', label, "#FFFFFF", "#0F172A", "#334155", false);
                b.MinHeight = ColdPhone() ? 48 : 42;
                b.Margin = new Thickness(0, 6, 6, 0);
                // Each handler captures its own key copy, so every button reports the key it was
                // built for.
                string k = key;
                b.Click += (_, _) => _ = MarkColdCalled(k);
                s.Results.Children.Add(b);
            }
        }
        else s.AfterHint.Text = "This lead is " + s.Status + ".";
        // The hint ends up visible in both modes. When the card is not live it reads "This lead is
        // <status>."; when live it keeps its existing text.
        s.AfterHint.IsVisible = true;

        s.Mark.IsVisible   = live;
        s.Move.IsVisible   = live;
        s.Delete.IsVisible = live;
        // Restore follows the deleted status alone and is independent of Live.
        s.Restore.IsVisible = s.Status == "deleted";
    }

    // "https://www.a.co.uk/page/" -> "a.co.uk/page". The underline text shows this, the
    // original url is what actually opens.
    private static string ColdHost(string url)
    {
        var u = url;
        if (u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) u = u[8..];
        else if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) u = u[7..];
        if (u.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) u = u[4..];
        return u.TrimEnd('/');
    }

    // ---- Card shared bits. ----
    private void CcKv(StackPanel host, string k, string v, bool bold = false)
    {
        // Adds a two-column key/value row to the end of host, so rows appear in call order. The
        // key column narrows from 110 to 92 on a phone. bold styles only the value.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions(ColdPhone() ? "92,*" : "110,*") };
        row.Children.Add(new TextBlock { Text = k, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B"),
            FontSize = ColdPhone() ? 15 : 14 });
        var vv = new TextBlock { Text = v, TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#0F172A"),
            FontWeight = bold ? FontWeight.Bold : FontWeight.Normal, FontSize = ColdPhone() ? 15 : 14 };
        Grid.SetColumn(vv, 1);
        row.Children.Add(vv);
        host.Children.Add(row);
    }

    private void CcKvLink(StackPanel host, string k, string url, string label, string open)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions(ColdPhone() ? "92,*" : "110,*") };
        row.Children.Add(new TextBlock { Text = k, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B"),
            FontSize = ColdPhone() ? 15 : 14 });
        Control val;
        // A non-empty open target makes the value a hand-cursor, underlined button. Otherwise it
        // is plain text, with an empty label shown as "—".
        if (open.Length > 0)
        {
            var b = new Button
            {
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Left, Cursor = new Cursor(StandardCursorType.Hand),
                Content = new TextBlock { Text = label, Foreground = BrushOf("#5B21B6"), FontWeight = FontWeight.Bold,
                    TextWrapping = TextWrapping.Wrap, TextDecorations = TextDecorations.Underline },
            };
            // The target is copied into a local that the click handler captures.
            string href = open;
            // Marking the click handled keeps it from bubbling to parent controls. A failure to
            // open the browser is shown as a toast instead of escaping the handler.
            b.Click += (_, ev) => { ev.Handled = true; try { OpenBrowser(href); } catch (Exception x) { Toast(x.Message); } };
            val = b;
        }
        else val = new TextBlock { Text = label.Length > 0 ? label : "—", TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(val, 1);
        row.Children.Add(val);
        host.Children.Add(row);
    }

    /// <summary>
    /// info=true gives a blue notice and false an amber caution. The bottom margin of 8 spaces out
    /// banners stacked in one panel.
    /// </summary>
    private Border CcBanner(string text, bool info)
    {
        var b = new Border
        {
            Background = BrushOf(info ? "#EFF6FF" : "#FFFBEB"),
            BorderBrush = BrushOf(info ? "#60A5FA" : "#F59E0B"),
            BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 9), Margin = new Thickness(0, 0, 0, 8),
            Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.Bold,
                FontSize = 13.5, Foreground = BrushOf(info ? "#1E3A8A" : "#92400E") },
        };
        return b;
    }

    // ---- Notes. ----
    private void PaintColdNotes(CcOpen s, JsonElement notes)
    {
        s.Notes.Children.Clear();
        var items = new List<JsonElement>();
        // Anything that is not an array is treated as no notes. Clone gives each element a
        // lifetime independent of the JsonDocument it came from.
        if (notes.ValueKind == JsonValueKind.Array)
            foreach (var n in notes.EnumerateArray()) items.Add(n.Clone());
        // With no notes, a single placeholder line is shown and nothing else is built.
        if (items.Count == 0)
        {
            s.Notes.Children.Add(new TextBlock { Text = "No notes yet. Be the first.",
                Foreground = BrushOf("#94A3B8"), Margin = new Thickness(0, 8, 0, 0) });
            return;
        }
        foreach (var n in items)
        {
            string kind = JsonFields.S(n, "kind");
            // Known kinds get their own badge colours and anything else, including an empty kind,
            // gets grey. An empty kind is labelled "note".
            string bg = kind switch { "called" => "#DCFCE7", "moved" => "#EDE9FE", "deleted" => "#FFE4E6", _ => "#E2E8F0" };
            string fg = kind switch { "called" => "#166534", "moved" => "#5B21B6", "deleted" => "#9F1239", _ => "#334155" };
            var top = new WrapPanel { Orientation = Orientation.Horizontal };
            top.Children.Add(new Border
            {
                Background = BrushOf(bg), CornerRadius = new CornerRadius(5),
                Padding = new Thickness(5, 0), Margin = new Thickness(0, 0, 4, 0),
                Child = new TextBlock { Text = kind.Length == 0 ? "note" : kind.ToUpperInvariant(), FontSize = 10,
                    FontWeight = FontWeight.Black, Foreground = BrushOf(fg) },
            });
            // A note with no user name is credited to "Office".
            string who = JsonFields.S(n, "user_name");
            top.Children.Add(new TextBlock { Text = (who.Length > 0 ? who : "Office") + " · " + CcWhen(JsonFields.S(n, "created_at")),
                FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B"),
                VerticalAlignment = VerticalAlignment.Center });
            s.Notes.Children.Add(new Border
            {
                BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 7),
                Child = new StackPanel { Spacing = 2, Children =
                {
                    top,
                    new TextBlock { Text = JsonFields.S(n, "body"), FontSize = 13.5, TextWrapping = TextWrapping.Wrap,
                        Foreground = BrushOf("#0F172A") },
                }},
            });
        }
    }

    // ---- "What to say" slug picker. Only real script slugs, never the tips. ----
    private void FillScriptPicker(CcOpen s)
    {
        // Arm is cleared while the picker is rebuilt and set again only after the final selection
        // change below, so anything reading Arm sees the rebuild as unarmed.
        s.Arm = false;
        s.ScriptSlugs.Clear();
        s.Scripts.Items.Clear();
        s.Tips.Children.Clear();
        int bestAt = -1;

        foreach (var doc in s.ScriptDocs)
        {
            string slug = JsonFields.S(doc, "slug");

            // Tips and the DNC rule are not things you read out, they live in their own
            // collapsed panel under the picker.
            if (slug == "tips" || slug == "dnc")
            {
                string title = JsonFields.S(doc, "title");
                if (title.Length == 0) title = slug == "dnc" ? "Do not call" : "Tips";
                var body = new StackPanel { Spacing = 3, Margin = new Thickness(0, 4, 0, 0), IsVisible = false };
                foreach (var b in JsonFields.List(doc, "blocks"))
                {
                    string t = JsonFields.S(b, "text");
                    // A block's text falls back to its "q" field, and blocks with neither are
                    // skipped.
                    if (t.Length == 0) t = JsonFields.S(b, "q");
                    if (t.Length > 0)
                        body.Children.Add(new TextBlock { Text = "• " + t, FontSize = 13,
                            TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#334155") });
                }
                var head = new Button
                {
                    Background = Brushes.White, BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(12), HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 6),
                    Content = title, FontWeight = FontWeight.Black, Cursor = new Cursor(StandardCursorType.Hand),
                };
                // Each header toggles only its own body, so several panels can be open at once.
                head.Click += (_, _) => body.IsVisible = !body.IsVisible;
                var row = new StackPanel();
                row.Children.Add(head);
                row.Children.Add(body);
                s.Tips.Children.Add(row);
                continue;
            }

            string label = JsonFields.S(doc, "title");
            if (slug == s.Best) label += "  (best for this one)";
            // ScriptSlugs and Scripts.Items are appended together and stay index-aligned, so a
            // selected index maps straight back to its slug.
            s.ScriptSlugs.Add(slug);
            s.Scripts.Items.Add(label);
            // If Best occurs more than once, the last occurrence is the one selected.
            if (slug == s.Best) bestAt = s.ScriptSlugs.Count - 1;
        }

        // Falls back to the first script when Best is absent. With docs [tips, intro, follow] and
        // Best "follow", the items are intro and follow and index 1 is selected. An empty picker
        // gets no selection.
        if (s.Scripts.ItemCount > 0) s.Scripts.SelectedIndex = bestAt >= 0 ? bestAt : 0;
        s.Arm = true;
    }
}
