/*
 * Builds and shows the customer edit sheet for one record. It fetches the record through the API,
 * stores the response, its snapshots and the tab wiring in a shared ClientSheetContext, and routes
 * tab clicks, save, close and payment actions to that context. The sheet has a title row with
 * credit and balance chips, a tab bar, a scrolling pane host and a Save/Cancel footer. Tab panes
 * are built lazily from a name-to-builder map, starting with the Details pane at index 0.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow
{
    // ---------------- Full client sheet ----------------------------------

    public async Task OpenClientEditor(int id, string tab = "")
    {
        // The call is awaited before any control is built, so nothing is shown until the
        // "client_open" response arrives; the client object and the whole response are both kept
        // for the pane builders.
        var data = await _api.Call("client_open", new Dictionary<string, object?> { ["id"] = id });
        var client = data.GetProperty("client");
        // The sheet's state and pane builders live in ClientSheetContext (MainWindow.ClientSheetTabs.cs).
        var ctx = new ClientSheetContext { Owner = this, client = client, data = data, RecordId = id, tab = tab };

        var close = new Button
        {
            Width = 32, Height = 32, Background = BrushOf("#F1F5F9"), BorderBrush = BrushOf("#0F172A"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Content = new TextBlock { Text = "×", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // Closing goes through the context, so it works from state shared with the tab panes
        // rather than from locals of this method.
        close.Click += ctx.OnCloseSheetClicked;

        // Keys are matched case-insensitively, so "appts" and "Appts" find the same builder.
        var views = ctx.views = new Dictionary<string, Func<Control>>(StringComparer.OrdinalIgnoreCase);
        void RegisterView(string name, Func<Control> build) => views[name] = build;
        RegisterView("Invoices", ctx.BuildInvoicePane);
        RegisterView("Marketing", ctx.BuildMarketingPane);
        RegisterView("Appts", ctx.BuildAppointmentsPane);
        RegisterView("Pay/Cred/Gift", ctx.BuildCreditPane);
        RegisterView("Notify", ctx.BuildNotifyPane);
        RegisterView("Portal", ctx.BuildPortalPane);
        RegisterView("Work orders", ctx.BuildWorkPane);
        RegisterView("Reviews", ctx.BuildReviewPane);
        RegisterView("Estimates", ctx.BuildEstimatePane);
        // Holds the internal tab keys in display order; each position lines up with names, tabBody
        // and tabIdle, all ten long. Keys can differ from labels: index 3 is keyed "Appts" but
        // shown as "Appointments".
        var order = ctx.order = new[] { "Details", "Invoices", "Marketing", "Appts", "Work orders", "Reviews", "Pay/Cred/Gift", "Estimates", "Notify", "Portal" };
        var names = new[] { "Details", "Invoices", "Marketing", "Appointments", "Work orders", "Reviews", "Pay/Cred/Gift", "Estimates", "Notify", "Portal" };

        Func<Task>? saveDetails = null;
        // Cloning keeps a copy of the loaded client that does not depend on the lifetime of the
        // parsed response document.
        var detailSnap = ctx.detailSnap = client.Clone();
        var propSnap = ctx.propSnap = JsonFields.List(data, "properties");
        var phoneSnap = ctx.phoneSnap = JsonFields.List(data, "phones");
        // Details is registered after the other views and reuses the same map, so index 0 of order
        // resolves to the phone form builder.
        views["Details"] = ctx.BuildPhoneForm;

        // Caches panes that have already been built, keyed case-insensitively like views.
        var built = ctx.built = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);
        var index = 0;
        // The host starts on pane 0 (Details), so the sheet always has content even when no tab is
        // requested or the requested one is unknown.
        var host = ctx.host = new Border { Background = BrushOf("#F7F5FF"), Child = ctx.GetOrBuildPane(0) };
        ScrollViewer? pageScroll = null;
        var tabBody = ctx.tabBody = new[] { "#F7F5FF", "#F3F7FF", "#FBF4F8", "#F2FBF6", "#FBF6F1", "#FBF8EF", "#F2FBFA", "#F4F5FF", "#FBF4F5", "#F5F6F8" };
        var tabIdle = ctx.tabIdle = new[] { "#EDE9FE", "#E0E7FF", "#F3E8FF", "#D1FAE5", "#FFEDD5", "#FEF3C7", "#CCFBF1", "#E0E7FF", "#FFE4E6", "#E2E8F0" };
        Button[]? winTabs = null;
        // Sheet tabs: a bar with an accent rule underneath.
        winTabs = ctx.winTabs = new Button[names.Length];
        var tabRow = new WrapPanel { Orientation = Orientation.Horizontal };
        for (int t = 0; t < names.Length; t++)
        {
            // The loop variable is copied because a C# for-loop variable is shared by every lambda
            // that captures it; without the copy, each button would call SelectTab(10) after the
            // loop ends.
            var tabIndex = t;
            var txt = new TextBlock { Text = names[t], FontSize = 13, FontWeight = FontWeight.SemiBold };
            var tabBtn = new Button { Classes = { "quiet" }, Content = txt, Padding = new Thickness(12, 8, 12, 7), CornerRadius = new CornerRadius(10, 10, 0, 0), Cursor = new Cursor(StandardCursorType.Hand), VerticalAlignment = VerticalAlignment.Bottom };
            tabBtn.Click += (_, _) => ctx.SelectTab(tabIndex);
            winTabs[t] = tabBtn;
            tabRow.Children.Add(tabBtn);
        }

        // Sets the initial look of the tab buttons as soon as they exist.
        ctx.ApplyTabStyles();
        var tabBar = new Border { Background = BrushOf("#F8F7FC"), BorderBrush = BrushOf("#7C3AED"), BorderThickness = new Thickness(0, 0, 0, 2), Padding = new Thickness(10, 6, 8, 0), ClipToBounds = false, Child = tabRow };

        var name = JsonFields.S(client, "name");
        var nameText = new TextBlock
        {
            Text = name.Length > 0 ? "Edit customer — " + name : "Edit customer",
            FontSize = 15, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#1E293B"),
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
        };
        // Available credit chip, directly beside the name.
        var credit = JsonFields.D(data, "credit_balance");
        // Colours follow the sign of the credit: a positive value gets green, a negative value
        // red, and exactly 0 a neutral slate.
        var cColor = credit > 0 ? "#065F46" : credit < 0 ? "#9F1239" : "#334155";
        var cBg = credit > 0 ? "#ECFDF5" : credit < 0 ? "#FFF1F2" : "#F8FAFC";
        var cBorder = credit > 0 ? "#059669" : credit < 0 ? "#E11D48" : "#94A3B8";
        var nameChip = new Border
        {
            Background = BrushOf(cBg), BorderBrush = BrushOf(cBorder), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(999),
            Padding = new Thickness(8, 3), HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = "Credit available: " + Money(credit), FontSize = 11, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf(cColor) }
        };
        nameText.VerticalAlignment = VerticalAlignment.Center;
        nameChip.VerticalAlignment = VerticalAlignment.Center;
        nameChip.Margin = new Thickness(10, 0, 0, 0);
        var nameWrap = new WrapPanel { Orientation = Orientation.Horizontal };
        nameWrap.Children.Add(nameText);
        nameWrap.Children.Add(nameChip);
        // Account balance, if any: chip + a button that applies a payment
        // to the first open invoice.
        var acctBal = JsonFields.D(data, "account_balance");
        var leftCol = new StackPanel { Spacing = 6 };
        leftCol.Children.Add(nameWrap);
        // The 0.009 threshold ignores rounding leftovers: a balance of 0.005 hides the chip and
        // button, while 0.01 shows them.
        if (acctBal > 0.009)
        {
            // Picks the first invoice in response order whose due amount is above 0.009. If there
            // is none, openInv stays 0 and that 0 is passed to the payment handler.
            int openInv = 0;
            foreach (var iv in JsonFields.List(data, "invoices"))
                if (JsonFields.D(iv, "due") > 0.009) { openInv = JsonFields.I(iv, "id"); break; }
            var abChip = new Border
            {
                Background = Brushes.White, BorderBrush = BrushOf("#94A3B8"), BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 4),
                Child = new TextBlock { FontSize = 11, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#334155"), Text = "Acct balance: " + Money(acctBal) }
            };
            var abBtn = new Button
            {
                Classes = { "quiet" }, Height = 34, Background = BrushOf("#047857"), BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 0),
                Content = new TextBlock { Text = "Apply payment", FontSize = 11, FontWeight = FontWeight.ExtraBold, Foreground = Brushes.White }
            };
            // Copies the chosen invoice id into the click handler's context object at build time.
            var snapPay = openInv;
            // Opens that invoice's pay panel, returning to this client's Details afterwards.
            abBtn.Click += new PaymentClickContext { Owner = ctx, snapPay = snapPay }.OnApplyPaymentClicked;
            leftCol.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { abChip, abBtn } });
        }
        // Column 0 (star) holds the name and chips and takes the spare width; the close button
        // sits in the Auto column at its own size.
        var titleRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(12, 10, 10, 8),
        };
        titleRow.Children.Add(leftCol);
        close.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(close, 1);
        titleRow.Children.Add(close);

        // Save / Cancel bar for the Details tab.
        var saveBtn = new Button { Classes = { "quiet" }, Content = new TextBlock { Text = "Save", FontWeight = FontWeight.ExtraBold, Foreground = Brushes.White }, Background = BrushOf("#7C3AED"), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 9) };
        // Save does nothing while the details form has not registered its save.
        saveBtn.Click += ctx.OnSaveClicked;
        var cancelBtn = new Button { Classes = { "quiet" }, Content = new TextBlock { Text = "Cancel", FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#111827") }, Background = Brushes.White, BorderBrush = BrushOf("#E5E7EB"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 9) };
        // Reloads the sheet on the same tab, dropping unsaved edits.
        cancelBtn.Click += async (_, _) => await OpenClientEditor(id, tab);
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(12, 8, 12, 10) };
        // Shows the record id in the footer, for example "#42".
        footer.Children.Add(new TextBlock { Text = "#" + id, FontSize = 11, Foreground = BrushOf("#94A3B8"), VerticalAlignment = VerticalAlignment.Center });
        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { cancelBtn, saveBtn } };
        Grid.SetColumn(btnRow, 1);
        footer.Children.Add(btnRow);
        var scroll = new ScrollViewer
        {
            Content = host, Background = Brushes.White,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Padding = new Thickness(10, 2, 18, 8)
        };
        // The scroll viewer is published to the context only after it is built, so pane code
        // reading ctx.pageScroll sees null before this point.
        pageScroll = ctx.pageScroll = scroll;
        // Restyles the tabs again now that the scroll viewer is set on the context.
        ctx.ApplyTabStyles();
        // Children are docked in the order added, and with LastChildFill the scroll viewer, added
        // last, takes whatever height the title, tab bar and footer leave.
        var panel = new DockPanel { LastChildFill = true, Background = Brushes.White };
        DockPanel.SetDock(titleRow, Dock.Top);
        DockPanel.SetDock(tabBar, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(titleRow);
        panel.Children.Add(tabBar);
        panel.Children.Add(footer);
        panel.Children.Add(scroll);

        // A centered sheet card with one drop shadow.
        var sheet = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Stretch,
            Width = Math.Clamp(Bounds.Width - 48, 624, 1040), Margin = new Thickness(16, 10),
            BorderBrush = BrushOf("#0F172A"), BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(16), ClipToBounds = true,
            BoxShadow = BoxShadows.Parse("0 18 48 0 #66000000"),
            Background = Brushes.White, Child = panel
        };
        // Marks pointer presses on the sheet as handled so they do not bubble to its parent
        // controls.
        sheet.PointerPressed += (_, e) => e.Handled = true;
        if (tab.Length > 0)
        {
            // The requested tab is looked up among the keys in order, ignoring case. "appts"
            // selects index 3, but the label "Appointments" matches nothing and leaves Details
            // showing.
            var ti = Array.FindIndex(order, o => string.Equals(o, tab, StringComparison.OrdinalIgnoreCase));
            if (ti >= 0) ctx.SelectTab(ti);
        }
        // The finished sheet is handed over only after an optional tab has been selected, so it
        // first appears on that tab.
        ShowClientSheet(sheet);
    }
}
