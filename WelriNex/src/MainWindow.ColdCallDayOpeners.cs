/*
 * Opens several views from the main window: a cold-call lead window, an invoice on the accounting
 * screen, a collection email card, the next review-request draft in a queue, and a day's
 * work-order sheet. Each one builds its controls and loads data through _api.Call. Helper objects
 * (CcSessionReleaseHandler, CollectionEmailContext, DayCompletionPanel) hold the controls and
 * state their event handlers need. The cold-call window is tracked in _ccOpen, and the review
 * opener walks _revQ by index.
 */
using System;
using System.Text.Json;
using System.Net.Http;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using System.Linq;
using System.Text.RegularExpressions;

namespace WelriNex;

public partial class MainWindow : Window
{
    // Closes the open lead window; its Closed handler releases the lead and clears _ccOpen.
    private void CloseColdCall()
    {
        // The field is copied to a local so the null check and the Close call act on the same
        // session.
        var c = _ccOpen;
        if (c == null) return;
        try { c.Win.Close(); } catch { }
    }

    private async System.Threading.Tasks.Task OpenColdCall(int id)
    {
        // The release handler keeps both this window and the session, so the lead window's Closed
        // event can reach back here.
        var release = new CcSessionReleaseHandler();
        release.Owner = this;
        if (id < 1) return;
        // A different lead that is open gets closed first, while the same id returns early and
        // leaves the existing window as it is.
        if (_ccOpen != null && _ccOpen.Id != id) CloseColdCall();
        if (_ccOpen != null && _ccOpen.Id == id) return;

        var win = new Window { Title = "Cold Call" };
        // ColdPhone chooses between a 400 by 700 phone-sized window and a 1000 by 760 one.
        win.Width = ColdPhone() ? 400 : 1000;
        win.Height = ColdPhone() ? 700 : 760;
        win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        win.Background = Brushes.White;
        win.CanResize = true;
        // The shell is built and the Closed handler hooked before _ccOpen is set and the window
        // shown, so closing the window while it loads still runs the release.
        release.session = new CcOpen { Id = id, Win = win, Status = "open" };
        BuildColdShell(release.session);
        win.Closed += release.OnSessionReleased;
        _ccOpen = release.session;
        Pop(win);

        JsonElement res;
        try
        {
            // The request sends the lead id together with claim set to true.
            res = await _api.Call("cold_call_get", new Dictionary<string, object?> { ["id"] = id, ["claim"] = true });
        }
        catch (Exception ex)
        {
            Toast(ex.Message);
            // On failure the message is toasted and the half-built window is closed, which raises
            // its Closed handler.
            try { win.Close(); } catch { }
            return;
        }
        // The window may have been closed or replaced while the call was loading.
        if (!ReferenceEquals(_ccOpen, release.session)) return;

        var session = release.session;
        session.ResultMap = CcResultMap(res);
        // Clone detaches each script element from the response document so the list stays usable
        // after res is gone.
        session.ScriptDocs = JsonFields.List(res, "scripts").Select(x => x.Clone()).ToList();
        session.Best = JsonFields.S(res, "script");
        FillScriptPicker(session);
        if (res.TryGetProperty("lead", out var lead) && lead.ValueKind == JsonValueKind.Object)
            ApplyColdLead(session, lead);
        // When the response has no notes property, a default JsonElement is passed.
        PaintColdNotes(session, res.TryGetProperty("notes", out var notes) ? notes : default);
        PaintColdScript(session);
    }

    /// <summary>
    /// Opens the invoice without the pay flag.
    /// </summary>
    private System.Threading.Tasks.Task OpenInvoice(int id) => OpenBillInvoice(id, false);

    private async System.Threading.Tasks.Task OpenBillInvoice(int id, bool pay)
    {
        if (id < 1) return;
        // The invoice id and the pay flag are stored in _billInvoice and _billPay rather than
        // passed to OpenScreen.
        _billInvoice = id;
        _billPay = pay;
        ArmInvoiceBack("screen", 0, "");
        await OpenScreen("accounting", null, null);
    }

    private async System.Threading.Tasks.Task ComposeCollectionEmail(JsonElement row)
    {
        var mail = new CollectionEmailContext();
        mail.Owner = this;
        mail.id = JsonFields.I(row, "id");
        // This call is not wrapped in a try, so its exceptions reach the caller.
        mail.meta = await _api.Call("collections", new Dictionary<string, object?> { ["op"] = "meta", ["invoice_id"] = mail.id });

        var templates = new List<string>();
        // Template names are the property names of the templates object. An empty or non-object
        // value leaves the list empty.
        if (mail.meta.TryGetProperty("templates", out var tpls) && tpls.ValueKind == JsonValueKind.Object)
            templates.AddRange(tpls.EnumerateObject().Select(p => p.Name));
        mail.pick = new ComboBox { ItemsSource = templates, MinHeight = 32 };
        var preferred = JsonFields.S(mail.meta, "default_template");
        // With templates "gentle" and "final" and a default of "final", "final" is selected. With
        // a default of "other", index 0 ("gentle") is picked. An empty list selects nothing.
        if (templates.Contains(preferred)) mail.pick.SelectedItem = preferred;
        else if (templates.Count > 0) mail.pick.SelectedIndex = 0;

        mail.to = new TextBox { Text = JsonFields.S(mail.meta, "to"), Watermark = "Email" };
        mail.subject = new TextBox { Watermark = "Subject" };
        mail.body = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 140 };
        mail.pick.SelectionChanged += mail.OnTemplateSelected;
        // The selection above was set before the handler was attached, so no SelectionChanged
        // event reached it. ApplyTemplate is called directly to fill the fields for the starting
        // template.
        mail.ApplyTemplate();
        var send = DeskBtn("Send", "#7C3AED", mail.SendEmailAsync);

        var summary = new TextBlock
        {
            Text = JsonFields.S(mail.meta, "client_name") + "  ·  " + Money(JsonFields.D(mail.meta, "balance")) + "  ·  " + JsonFields.I(mail.meta, "days_overdue").ToString() + " days",
            TextWrapping = TextWrapping.Wrap,
        };
        var card = new StackPanel { Spacing = 6 };
        card.Children.Add(summary);
        card.Children.Add(mail.pick);
        card.Children.Add(mail.to);
        card.Children.Add(mail.subject);
        card.Children.Add(mail.body);
        card.Children.Add(send);
        ShowCard("Email " + JsonFields.S(row, "number"), card, 520, false);
    }

    private async System.Threading.Tasks.Task OpenCurrentReview()
    {
        var queue = _revQ;
        // A missing queue, or an index past the last id, ends the run. The pop-up is closed, the
        // queue cleared, a finished message shown if the label exists, and the full review list
        // reloaded.
        if (queue == null || queue.I >= queue.Ids.Count)
        {
            ClosePop();
            RevQueueClear();
            if (_revMsg != null)
            {
                _revMsg.Text = "Review queue finished.";
                _revMsg.Foreground = BrushOf("#64748B");
            }
            await ShowAllReviews();
            return;
        }
        // A blank template name falls back to "review-20-off".
        if (string.IsNullOrWhiteSpace(queue.Tpl)) queue.Tpl = "review-20-off";

        JsonElement draft;
        try
        {
            draft = await _api.Call("review", new Dictionary<string, object?>
            {
                ["op"] = "draft",
                ["client_id"] = queue.Ids[queue.I],
                ["sites"] = queue.Sites,
                ["template"] = queue.Tpl,
            });
        }
        catch (Exception ex)
        {
            // On failure the mail view still opens, with a default draft and the error text as its
            // message.
            ShowReviewMail(queue, default, ex.Message);
            return;
        }

        if (JsonFields.B(draft, "already"))
        {
            // Already asked: move on to the next client in the queue.
            queue.I++;
            // Each pass moves the index forward by one before recursing, so the recursion ends
            // once it reaches the end of Ids.
            RevQueueSave(queue);
            await ReloadReviews();
            await OpenCurrentReview();
            return;
        }
        // An empty recipient shows a hint to skip this client rather than blocking the view.
        ShowReviewMail(queue, draft, JsonFields.S(draft, "to").Length == 0 ? "No email on file — skip this one." : "");
    }

    private async System.Threading.Tasks.Task OpenDayWorkOrders(string ymd)
    {
        var panel = new DayCompletionPanel();
        panel.Owner = this;
        panel.date = ymd ?? "";
        // A date not already in yyyy-MM-dd form is parsed and rewritten in that form. A null ymd
        // becomes an empty string, which fails both checks.
        if (!Regex.IsMatch(panel.date, @"^\d{4}-\d{2}-\d{2}$") && DateTime.TryParse(panel.date, out var parsed))
            panel.date = parsed.ToString("yyyy-MM-dd");
        // If the date still isn't in that form, the dashboard's _dashDate is used when it is set.
        if (_dashDate.Length > 0 && !Regex.IsMatch(panel.date, @"^\d{4}-\d{2}-\d{2}$"))
            panel.date = _dashDate;
        CloseApptMenu();

        var title = new TextBlock { Text = "Today's work orders", FontSize = 18, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#0F172A") };
        panel.sub = new TextBlock { Text = "Generating work orders…", FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap };
        panel.list = new StackPanel { Spacing = 6 };

        var close = new Button();
        close.Classes.Add("quiet");
        close.Content = new TextBlock { Text = "Close", Foreground = Brushes.White, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center };
        close.Background = BrushOf("#64748B"); close.BorderThickness = new Thickness(0); close.CornerRadius = new CornerRadius(10);
        close.MinHeight = 40; close.HorizontalAlignment = HorizontalAlignment.Stretch;
        close.HorizontalContentAlignment = HorizontalAlignment.Center;

        var done = new Button();
        done.Classes.Add("quiet");
        done.Content = new TextBlock { Text = "Mark every job done", Foreground = Brushes.White, FontWeight = FontWeight.ExtraBold, HorizontalAlignment = HorizontalAlignment.Center };
        done.Background = BrushOf("#047857"); done.BorderThickness = new Thickness(0); done.CornerRadius = new CornerRadius(10);
        done.MinHeight = 42; done.HorizontalAlignment = HorizontalAlignment.Stretch;
        done.HorizontalContentAlignment = HorizontalAlignment.Center;
        panel.done = done;

        var sheet = new DockPanel { LastChildFill = true, Background = Brushes.White };
        var header = new StackPanel { Margin = new Thickness(12, 10, 12, 6), Spacing = 2 };
        header.Children.Add(title);
        header.Children.Add(panel.sub);
        var footer = new StackPanel { Margin = new Thickness(12, 8, 12, 12), Spacing = 6 };
        footer.Children.Add(panel.done);
        footer.Children.Add(close);
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        sheet.Children.Add(header);
        sheet.Children.Add(footer);
        sheet.Children.Add(new ScrollViewer { Content = panel.list, Padding = new Thickness(12, 0, 12, 8) });

        // Without a sheet host the built sheet is dropped and nothing is shown.
        if (_sheets == null) return;
        // Any sheet already shown is replaced, and the host is made visible and clickable.
        _sheets.Children.Clear();
        _sheets.Children.Add(sheet);
        _sheets.IsVisible = true;
        _sheets.IsHitTestVisible = true;
        // Click handlers go on the panel object, which holds the date, subtitle, list and done
        // button they use.
        close.Click += panel.OnBackClicked;
        panel.done.Click += panel.OnCompleteClicked;

        try
        {
            await FillDayWorkOrdersAsync(true, panel.date, panel.sub, panel.list);
        }
        catch (Exception ex)
        {
            // The error replaces both the subtitle and the list contents, shown in red.
            panel.sub.Text = ex.Message;
            panel.list.Children.Clear();
            panel.list.Children.Add(new TextBlock { Text = ex.Message, Foreground = BrushOf("#B91C1C"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8) });
        }
    }
}
