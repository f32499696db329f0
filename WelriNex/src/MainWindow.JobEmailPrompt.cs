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

            var (ok, msg) = await SaveClientEmail(cid, email);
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
            await ShowDashboard(_dashDate);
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

    // client_email, as EmailPrompt (MainWindow.DashCardHandlers.cs) saves it; a refusal comes back as (false, its message).
    private async Task<(bool ok, string msg)> SaveClientEmail(string clientId, string email)
    {
        try
        {
            await _api.Call("client_email", new System.Collections.Generic.Dictionary<string, object?> { ["id"] = clientId, ["email"] = email });
            return (true, "");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    // Closes the card and gives the keyboard back to the window.
    private void HideCardAndFocus()
    {
        ClosePop();
        Focus();
    }
}

static class ButtonDoneExtension
{
    // Wires a click and hands the button back, so it can be built inline in a Children list.
    public static Button Done(this Button button, Action<Avalonia.Interactivity.RoutedEventArgs> act)
    {
        button.Click += (_, e) => act(e);
        return button;
    }
}
