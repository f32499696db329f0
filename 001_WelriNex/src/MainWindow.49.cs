using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow
{
    // ── UI ─────────────────────────────────────────────────────────────────
    static StackPanel MailRow(Control body, string ink)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Left };
        row.Children.Add(new TextBlock
        {
            Text = Ico(0xE715), FontFamily = IconFont, FontSize = 13,
            Foreground = BrushOf(ink), VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(body);
        return row;
    }

    // ---- Client email ------------------------------------------------------

    private void AskEmail(System.Text.Json.JsonElement job, string name)
    {
        var cid    = JsonFields.S(job, "client_id");
        var box    = new TextBox { Watermark = "name@email.com", MinHeight = CalSlot };
        var err    = new TextBlock { Foreground = BrushOf("#9F1239"), TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var saveBtn = new Button { Content = "Save email", HorizontalAlignment = HorizontalAlignment.Left };
        saveBtn.Classes.Add("solid");

        saveBtn.Click += async (_, _) =>
        {
            // Each attempt clears the previous error first, so a stale message never stays next to
            // a new result.
            err.IsVisible = false;
            var email = box.Text?.Trim() ?? "";
            // An address passes only if it is non-empty and contains both '@' and '.'. A null Text
            // becomes an empty string and is rejected here.
            if (email.Length == 0 || !email.Contains('@') || !email.Contains('.'))
            { err.Text = "Add a valid email address."; err.IsVisible = true; return; }

            var (ok, msg) = await Screen.SaveEmail(cid, name, email);
            // On failure the card stays open with the server message and the dashboard is not
            // refreshed.
            if (!ok) { err.Text = msg; err.IsVisible = true; return; }

            ShowCard("Email saved", new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = $"{email} saved. If SparkMail still shows ✘, go to Spark Mail → People → Contacts and update {name} by hand."
                                         + " You'll only need to do that once.", TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#333333") },
                    new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right }.Done(_ => HideCardAndFocus()),
                },
            });
            await RefreshDash();
        };

        var stack = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = $"Email address for {name}", TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#111827") },
                box, err, saveBtn,
            },
        };
        ShowCard("Add email", stack, 420);
    }

    /// <summary>Red turnover icon, two stacked glyph layers, spinning.</summary>
    private Control TurnSpinner()
    {
        const string fa = "#DC2626";
        // Only the first layer takes pointer input. The second copy sits 0.7 px to the right and
        // is hit-test invisible, so it thickens the strokes without adding a second target for the
        // tooltip.
        Control Layer(string glyph, double nudgeX, bool hit) => new TextBlock
        {
            Text = glyph, FontFamily = IconFont, FontSize = 14, FontWeight = FontWeight.Black,
            Foreground = BrushOf(fa), TextAlignment = TextAlignment.Center,
            Width = 16, Height = 16, Margin = new(nudgeX, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = hit,
        };
        var icon = new Grid
        {
            Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = RelativePoint.Center,
            Children =
            {
                Layer(Ico(0xE72C), 0, true),
                Layer(Ico(0xE72C), 0.7, false),
            },
        };

        // The grid's centre transform origin makes the icon spin in place rather than around its
        // top-left corner.
        var rot = new RotateTransform();
        icon.RenderTransform = rot;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        // Each 50 ms tick adds 15°, so one full turn takes 24 ticks, about 1.2 s. The modulo keeps
        // the angle between 0 and 345.
        timer.Tick += (_, _) => rot.Angle = (rot.Angle + 15) % 360;
        // Run only while the icon is attached to the visual tree.
        icon.AttachedToVisualTree += (_, _) => { if (!timer.IsEnabled) timer.Start(); };
        icon.DetachedFromVisualTree += (_, _) => timer.Stop();
        ToolTip.SetTip(icon, "1-Day turnover");
        return icon;
    }

    // ---- Booking card ----------------------------
    private void ShowJob(System.Text.Json.JsonElement job)
        => OpenEditor(job.Clone(), _dashDate, JsonFields.S(job, "time"), JsonFields.S(job, "end"));

    // ---- Turnover / cleaner shift ------------------------------
    private async Task ShiftCleaners(int delta)
    {
        ShowCard("Preparing shift...");
        // The placeholder card stays up until the fetch returns, and then one of the cards below
        // replaces it.
        var res = await Screen.FetchDayAsync(_dashDate, delta);
        // The error is checked before the rows, so an error is reported even when rows are
        // present.
        if (res.error != null)   { ShowCard("Couldn't build the shift", new TextBlock { Text = res.error, TextWrapping = TextWrapping.Wrap }); return; }
        if (res.rows.Count == 0) { ShowCard("Nothing to do", new TextBlock { Text = "No cleaner work in that window.", TextWrapping = TextWrapping.Wrap }); return; }

        var lines = new StackPanel { Spacing = 3 };
        foreach (var r in res.rows)
            lines.Children.Add(new TextBlock
            { Text = $"{r.time:hh\\:mm} tt   {r.label}   — {r.cleaners}", FontSize = 12.5, Foreground = BrushOf("#333333") });

        var openEmail = new Button { Content = "Open in mail app", HorizontalAlignment = HorizontalAlignment.Right };
        openEmail.Classes.Add("solid");
        // The same date and delta used for the listing are passed to the mail step, so the message
        // covers the same window.
        openEmail.Click += async (_, _) => { ShowCard("Opening mail app..."); await Screen.SubmitTurnDay("mailto", _dashDate, delta); HideCardAndFocus(); };

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        actions.Children.Add(openEmail);

        ShowCard("Upcoming turnover", new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = $"{res.rows.Count} cleaner shifts in the next {delta} days.", TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#555555") },
                new Border
                {
                    BorderBrush = BrushOf("#ffffff"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(10, 8), Child = lines, MaxHeight = 260,
                },
                LabelAbove("Cleaner shifts", actions),
            },
        }, 560);
    }
}
