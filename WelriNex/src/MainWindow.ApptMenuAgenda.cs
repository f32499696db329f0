/*
 * Builds the main window's appointment popups: a customer-documents sheet, a one-off media email
 * form, one office's agenda for a day looked up by phone, a generic confirm dialog, a multi-day
 * agenda list, and the ways into the appointment editor. The email form, phone agenda and confirm
 * dialog are passed to ShowApptMenu, which puts one veiled card into the shared _sheets layer and
 * replaces anything already there. CloseApptMenu empties and hides that layer. Agenda rows clone
 * their JSON before capturing it, then go through OpenAppt to OpenEditor, and AskAppt opens the
 * same editor with an empty job.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    // The worksite query ("verb&k=v"): no desktop_api action does this job, so it keeps its
    // api/index.php?api= route on the same host. A failed call gives status 0 and its message.
    private async Task<(JsonElement wo, int status, JsonElement json)> ApiAsync(string query)
    {
        // On success the same element fills both the first and third slots. The exception message
        // is wrapped as {message}, so callers read JsonFields.S(json,"message") the same way in
        // both cases.
        try { var r = await _api.GetApp("api/index.php?api=" + query); return (r, 200, r); }
        catch (Exception ex) { var e = JsonSerializer.SerializeToElement(new { message = ex.Message }); return (e, 0, e); }
    }

    // ===== Customer documents on appointment popups (open straight to Documents) =====
    private void OpenCustomerMedia(JsonElement job)
    {
        // Customers are identified by a positive integer id. A missing, non-numeric or zero
        // client_id stops here with a toast before any pane is built.
        if (!int.TryParse(JsonFields.S(job,"client_id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int cid) || cid < 1)
        { Toast("This appointment has no customer yet."); return; }
        var name = JsonFields.S(job,"name"); if (name.Length==0) name="Customer";
        var close = new Button { Classes = { "sheetx" }, Content = new TextBlock { Text = "×", FontSize = 18, FontWeight = FontWeight.Black, Foreground = BrushOf("#0F172A"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, VerticalAlignment = VerticalAlignment.Top };
        close.Click += (_,__)=>CloseApptMenu();
        var head = new StackPanel { Spacing = 1, Children = { new TextBlock { Text = "Customer Media", FontSize = 16, FontWeight = FontWeight.Black, Foreground = BrushOf("#5B21B6") }, new TextBlock { Text = name, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap } } };
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { head } }; Grid.SetColumn(close,1); top.Children.Add(close);
        // Builds the documents pane for the parsed customer id. The header above it only shows the
        // job's name, or "Customer" when the name is empty.
        var docs = ClientDocsPane(cid);
        var card = new StackPanel { Spacing = 8, Width = 720, Children = { top, docs } };
        ShowSheet(card, 760, true);
    }
    // ===== One-off email of worksite media =====
    private void OpenApptEmail(JsonElement job)
    {
        int aid = JsonFields.I(job,"id");
        // These are declared before they are assigned so the click handlers and timer tick below
        // can capture them.
        TextBox? to=null; Button? send=null, cancel=null; TextBlock? status=null, spin=null;
        Border bar=null!, barIn=null!;
        to = new TextBox { Text = JsonFields.S(job,"email"), Watermark="name@email.com", FontSize=14, Padding=new Thickness(8,6), CornerRadius=new CornerRadius(8), BorderBrush=BrushOf("#CBD5E1"), BorderThickness=new Thickness(1) };
        send = new Button { Classes={"quiet"}, Content=new TextBlock{ Text="Send", FontWeight=FontWeight.ExtraBold, Foreground=Brushes.White, HorizontalAlignment=HorizontalAlignment.Center}, Background=BrushOf("#6D28D9"), BorderThickness=new Thickness(0), CornerRadius=new CornerRadius(12), Padding=new Thickness(12), HorizontalAlignment=HorizontalAlignment.Stretch };
        cancel = new Button { Classes={"quiet"}, Content=new TextBlock{ Text="Cancel", FontWeight=FontWeight.ExtraBold, Foreground=BrushOf("#0F172A"), HorizontalAlignment=HorizontalAlignment.Center}, Background=Brushes.White, BorderBrush=BrushOf("#CBD5E1"), BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(12), Padding=new Thickness(12), HorizontalAlignment=HorizontalAlignment.Stretch };
        status = new TextBlock { FontSize=13, FontWeight=FontWeight.Bold, Foreground=BrushOf("#5B21B6"), TextWrapping=TextWrapping.Wrap, IsVisible=false };
        barIn = new Border { Height=8, CornerRadius=new CornerRadius(99), Background=BrushOf("#6D28D9"), HorizontalAlignment=HorizontalAlignment.Left, Width=0 };
        bar = new Border { Height=8, CornerRadius=new CornerRadius(99), Background=BrushOf("#EDE9FE"), ClipToBounds=true, IsVisible=false, Child=barIn, HorizontalAlignment=HorizontalAlignment.Stretch };
        spin = new TextBlock { Text="⟳", FontSize=22, FontWeight=FontWeight.Black, Foreground=BrushOf("#6D28D9"), IsVisible=false, HorizontalAlignment=HorizontalAlignment.Center };
        var timer = new DispatcherTimer { Interval=TimeSpan.FromMilliseconds(180) };
        // pct starts at 8 and moves up on each 180 ms tick. Below 50 it gains 3.5, below 80 it
        // gains 1.8, and above that it gains 0.5, never going past 92. Starting from 8, it reaches
        // 50 after 12 ticks.
        double pct = 8; timer.Tick += (_,__)=>{ if (pct<92) pct = Math.Min(92, pct + (pct<50?3.5:(pct<80?1.8:0.5))); barIn.Width = bar.Width * (pct/100); };
        cancel.Click += (_,__)=>CloseApptMenu();
        send.Click += async (_,__)=>
        {
            var email = (to.Text??"").Trim();
            // This is only a rough shape check that the address has an "@" and a "."; the server
            // still decides whether the send goes through.
            if (!email.Contains("@") || !email.Contains(".")) { Toast("Enter a valid email address."); return; }
            // Both buttons are disabled while the request runs, so the form can't be sent twice or
            // closed partway through.
            send.IsEnabled=false; cancel.IsEnabled=false; status.IsVisible=false; spin.IsVisible=true; bar.IsVisible=false; barIn.Width=0;
            pct = 8; timer.Start();
            string? err;
            // err is null on success. A thrown exception becomes its message, so the code below
            // only has to handle one string.
            try { err = await SendApptEmailAsync(aid, email); }
            catch (Exception ex) { err=ex.Message; }
            timer.Stop(); spin.IsVisible=false; bar.IsVisible=false; barIn.Width=0;
            status.IsVisible=true;
            // On success the green confirmation stays up for 2.2 seconds and then the popup closes
            // itself. On failure the buttons come back on so the user can fix the address and try
            // again.
            if (err==null) { status.Text="Message has sent."; status.Foreground=BrushOf("#047857"); await Task.Delay(2200); CloseApptMenu(); }
            else { status.Text="Couldn't send: "+err; status.Foreground=BrushOf("#B91C1C"); send.IsEnabled=true; cancel.IsEnabled=true; }
        };
        // Column 1 of the button grid is the 8-pixel gap, so Send goes into column 2 and Cancel
        // stays in column 0.
        Grid.SetColumn(send, 2);
        var card = new StackPanel { Spacing = 8, Children = {
            new TextBlock { Text="Email photos and videos", FontSize=16, FontWeight=FontWeight.Black, Foreground=BrushOf("#0F172A") },
            new TextBlock { Text="Sends the worksite photos on this appointment.", FontSize=12, Foreground=BrushOf("#64748B"), TextWrapping=TextWrapping.Wrap },
            to,
            spin, bar, status,
            new Grid { ColumnDefinitions=new ColumnDefinitions("*,8,*"), Children={ (Control)cancel, send } } } };
        ShowApptMenu(card);
    }
    // Phone → that office's agenda for one day.
    private async Task PhoneWoDay(string op, string ymd)
    {
        // op and ymd are joined into the query text as they are. If the call failed, ApiAsync has
        // already turned the failure into status 0 with a message.
        var (wo, st, j) = await ApiAsync("worksite_listblur&date=" + ymd + "&apis=" + op + "&callphone_operatorswoaction=1");
        // A non-200 status, a missing operators array or an empty one all end at the same notice.
        // It shows the server's message if there is one, and otherwise "Office not found.".
        if (st != 200 || JsonFields.Arr(j, "operators") is not { } ops || ops.Count == 0)
        { await Notice("Phone", JsonFields.S(j, "message") is { Length: > 0 } m ? m : "Office not found."); return; }
        // Only the first operator returned is shown, and its name and phone fill the header.
        var firstOperator = ops[0];
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var titles = new StackPanel { Spacing = 1 };
        titles.Children.Add(new TextBlock { Text = JsonFields.S(firstOperator, "name"), FontSize = 16, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A") });
        titles.Children.Add(new TextBlock { Text = Phone(JsonFields.S(firstOperator, "phone")) + "  ·  " + Pretty(ymd), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#6D28D9") });
        head.Children.Add(titles);
        var close = new Button { Classes = { "sheetx" }, Content = new TextBlock { Text = "×", FontSize = 18, FontWeight = FontWeight.Black, Foreground = BrushOf("#0F172A"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, VerticalAlignment = VerticalAlignment.Top };
        close.Click += (_, __) => CloseApptMenu();
        Grid.SetColumn(close, 1); head.Children.Add(close);
        var list = new StackPanel { Spacing = 8 };
        var scroll = new ScrollViewer { Content = list, MaxHeight = 460 };
        var card = new StackPanel { Spacing = 10, Width = 520, Children = { head, scroll } };
        // The card is shown before the rows are built, so the header appears even when the list
        // turns out to be empty.
        ShowApptMenu(card, true);
        // Appointments come as an object keyed by id under results. If results is missing or isn't
        // an object, the key list is empty and the method returns before res is read.
        var keys = firstOperator.TryGetProperty("results", out var res) && res.ValueKind == JsonValueKind.Object ? res.EnumerateObject().Select(kv => kv.Name).ToList() : new List<string>();
        if (keys.Count == 0) { list.Children.Add(new TextBlock { Text = "No appointments that day.", FontSize = 13, Foreground = BrushOf("#64748B"), Margin = new Thickness(0, 8, 0, 0) }); return; }
        // Keys are sorted as plain text, not as numbers. For example, "12" comes before "9".
        keys.Sort((a, b) => string.Compare(a, b, StringComparison.Ordinal));
        foreach (var id in keys)
        {
            if (res.GetProperty(id) is not { ValueKind: JsonValueKind.Object } o) continue;
            // Clone makes a copy that stays valid after the parsed response is gone, because the
            // click handler uses it later.
            var snap = o.Clone();
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var b = new Border { Background = Brushes.White, BorderBrush = BrushOf("#E5E7EB"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 6), Cursor = new Cursor(StandardCursorType.Hand), Child = new TextBlock { Text = JsonFields.S(snap, "time") + " – " + JsonFields.S(snap, "end") + "    " + JsonFields.S(snap, "name") + "    " + JsonFields.S(snap, "service") + "    " + JsonFields.S(snap, "city"), FontSize = 12, Foreground = BrushOf("#111827"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center } };
            b.PointerPressed += (_, e) => { e.Handled = true; OpenAppt(snap, ymd); };
            g.Children.Add(b);
            // A camera button for the customer's documents is added only when the appointment
            // reports at least one document.
            if (JsonFields.I(snap, "doc_count") > 0)
            {
                var cam = DocCam(JsonFields.S(snap, "client_id"), JsonFields.I(snap, "id"), true); cam.Margin = new Thickness(8, 0, 0, 0); cam.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(cam, 1); g.Children.Add(cam);
            }
            list.Children.Add(g);
        }
    }
    private void ConfirmApptMenu(string title, string message, string ok, Func<Task> go)
    {
        var cancel = new Button { Classes={"quiet"}, Content=new TextBlock{ Text="Cancel", FontWeight=FontWeight.ExtraBold, Foreground=BrushOf("#0F172A"), HorizontalAlignment=HorizontalAlignment.Center}, Background=Brushes.White, BorderBrush=BrushOf("#CBD5E1"), BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(12), Padding=new Thickness(12), HorizontalAlignment=HorizontalAlignment.Stretch };
        var confirm = new Button { Classes={"quiet"}, Content=new TextBlock{ Text=ok, FontWeight=FontWeight.ExtraBold, Foreground=Brushes.White, HorizontalAlignment=HorizontalAlignment.Center}, Background=BrushOf("#0F172A"), BorderThickness=new Thickness(0), CornerRadius=new CornerRadius(12), Padding=new Thickness(12), HorizontalAlignment=HorizontalAlignment.Stretch };
        cancel.Click += (_,__)=>CloseApptMenu();
        // The menu is closed before go runs. If go opens its own popup in the same layer, closing
        // afterward would wipe that popup out.
        confirm.Click += async (_,__)=>{ CloseApptMenu(); await go(); };
        var buttons = new Grid { ColumnDefinitions=new ColumnDefinitions("*,8,*"), Children={ cancel } };
        Grid.SetColumn(confirm, 2); buttons.Children.Add(confirm);
        var card = new StackPanel { Spacing = 10, Children = {
            new TextBlock { Text=title, FontSize=16, FontWeight=FontWeight.Black, Foreground=BrushOf("#0F172A"), TextWrapping=TextWrapping.Wrap },
            new TextBlock { Text=message, FontSize=13, Foreground=BrushOf("#334155"), TextWrapping=TextWrapping.Wrap },
            buttons } };
        ShowApptMenu(card);
    }
    private void ShowApptMenu(Control card, bool center = false)
    {
        // With no sheet layer there is nowhere to draw, so the call does nothing.
        if (_sheets == null) return;
        // The card is 520 wide, and its maximum height is the window height minus 72, but never
        // less than 280. A 600-pixel window gives 528, and a 300-pixel window gives 280.
        var box = new Border { Background=Brushes.White, Padding=new Thickness(10,10,10,16), HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center, Width=520, MaxHeight=Math.Max(280, Bounds.Height-72), CornerRadius=new CornerRadius(16), BoxShadow=BoxShadows.Parse("0 12 32 0 #44000000"), Child=card };
        // Marking presses inside the card as handled stops them from bubbling up to the host grid
        // and sheet layer.
        box.PointerPressed += (_, e) => { e.Handled = true; };
        var veil = new Border { Background = new SolidColorBrush(Color.FromArgb(140, 15, 23, 42), 1) };
        // A press on the dimmed backdrop outside the card closes the popup.
        veil.PointerPressed += (_, e) => { CloseApptMenu(); e.Handled = true; };
        var host = new Grid { Children = { veil, box } };
        // Any previous popup is removed first, so only one appointment popup is ever shown at a
        // time.
        _sheets.Children.Clear();
        _sheets.Children.Add(host);
        _sheets.IsVisible = true;
        // The layer takes pointer input only while it is visible. CloseApptMenu turns this off
        // again so the hidden layer doesn't block clicks to the window.
        _sheets.IsHitTestVisible = true;
    }
    private void CloseApptMenu()
    {
        // Calling this with nothing open just clears and hides the already empty layer again.
        if (_sheets == null) return;
        _sheets.Children.Clear();
        _sheets.IsHitTestVisible = false;
        _sheets.IsVisible = false;
    }
    private Control Agenda(List<JsonElement> days)
    {
        var col = new StackPanel { Spacing = 8 };
        foreach (var d in days)
        {
            var ymd = JsonFields.S(d, "date");
            col.Children.Add(new TextBlock { Text = Pretty(ymd), FontWeight = FontWeight.Bold, FontSize = 14, Foreground = BrushOf("#111827"), Margin = new Thickness(0, 6, 0, 0) });
            // Each day lists only the jobs that pass CalHit. A day with none still gets its date
            // header and a grey "No appointments" line.
            var hits = JsonFields.List(d, "jobs").Where(CalHit).ToList();
            if (hits.Count == 0) col.Children.Add(new TextBlock { Text = "No appointments", FontSize = 12, Foreground = BrushOf("#9CA3AF") });
            else foreach (var j in hits)
            {
                // The row text is read from j right away, but the click handler keeps this clone,
                // which stays valid after the source data is gone.
                JsonElement snap = j.Clone();
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                var card = new Border { Background=Brushes.White, BorderBrush=BrushOf("#E5E7EB"), BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(10), Padding=new Thickness(8,6), Cursor=new Cursor(StandardCursorType.Hand),
                    Child = new TextBlock { Text = JsonFields.S(j, "time")+" – "+JsonFields.S(j, "end")+"    "+JsonFields.S(j, "name")+"    "+JsonFields.S(j, "service")+"    "+JsonFields.S(j, "city"), FontSize=12, Foreground=BrushOf("#111827"), TextTrimming=TextTrimming.CharacterEllipsis, VerticalAlignment=VerticalAlignment.Center } };
                // Marking the press as handled keeps it from also reaching controls underneath the
                // agenda.
                card.PointerPressed += (_,e)=>{ e.Handled=true; OpenAppt(snap,ymd); };
                row.Children.Add(card);
                if (JsonFields.I(j,"doc_count") > 0) { var cam = DocCam(JsonFields.S(j,"client_id"), JsonFields.I(j,"id"), true); cam.Margin = new Thickness(8,0,0,0); cam.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(cam,1); row.Children.Add(cam); }
                col.Children.Add(row);
            }
        }
        var sc = new ScrollViewer { Content = col };
        sc.Background = Brushes.White;
        return sc;
    }
    private void OpenAppt(JsonElement job, string ymd)
    {
        // The job is cloned again before going to the editor. Its own time and end fields are
        // passed as the start and end.
        OpenEditor(job.Clone(), ymd, JsonFields.S(job, "time"), JsonFields.S(job, "end"));
    }
    // appt_media op=email sends the visit's photos and videos; a refusal arrives as the call's exception.
    private async Task<string?> SendApptEmailAsync(int apptId, string email)
    {
        // Any refusal or transport failure is thrown from this call, and OpenApptEmail catches it
        // and shows the message.
        await _api.Call("appt_media", new() { ["op"] = "email", ["appointment_id"] = apptId, ["to"] = email });
        // Reaching this line means the call didn't throw, so null stands for success to the
        // caller.
        return null;
    }
    // Create: same editor, blank job.
    private void AskAppt(string ymd, string start = "9:00 AM", string end = "11:00 AM")
    {
        // default gives a JsonElement with Undefined kind, which OpenEditor gets as the blank job.
        // The time range defaults to 9:00 AM to 11:00 AM.
        OpenEditor(default, ymd, start, end);
    }
    private void OfferNewAppt(Control anchor, string ymd, string start, string end)
    {
        var add = new Button { Classes={"menu"}, Content="Create new appointment", HorizontalAlignment=HorizontalAlignment.Stretch, HorizontalContentAlignment=HorizontalAlignment.Left };
        // The small pop menu is closed before the editor opens, so it doesn't stay on screen
        // behind the editor.
        ArmPress(add, () => { ClosePop(); AskAppt(ymd, start, end); });
        // The one-item menu opens below the anchor control that was pressed.
        ShowMenu(anchor, new StackPanel { MinWidth = 220, Children = { add } }, PlacementMode.Bottom);
    }
}
