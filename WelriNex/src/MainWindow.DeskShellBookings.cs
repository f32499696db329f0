namespace WelriNex;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

public partial class MainWindow
{
    // ---- dispatch -------------------------------------------------------

    private void RenderMoreDesk(JsonElement data)
    {
        // Without a host panel, nothing is drawn and the current screen name is not updated.
        if (_host == null)
        {
            return;
        }
        string screen = JsonFields.S(data, "screen");
        // The pick and the ticks are reset only when the screen changes. Redrawing the same screen
        // keeps them.
        if (_deskScreen != screen)
        {
            _deskScreen = screen;
            // -1 means no row is picked.
            _deskPick = -1;
            _deskSel.Clear();
        }
        Mark(screen);
        Control? screenRoot = screen switch
        {
            "bookings" => BookingsDesk(data),
            "checklists" => SimpleCards(data, "Checklists", "Templates the crews print on a job.", CheckButtons(data)),
            "collections" => CollectionsDesk(data),
            "competition" => CompetitionDesk(data),
            "estimates" => SplitDesk(data, "Professional Estimates", "Quotes on file. Open one to email or print it.", EstimateTools(data)),
            "giftcards" => SplitDesk(data, "Gift Cards", "Purchased cards. Revoke removes the credit the same way the web office does.", GiftTools(data)),
            "help" => BeginHelp(),
            "marketing" => BeginPackets(),
            "payments" => PayLogDesk(data),
            "reports" => ReportsDesk(data),
            "reviews" => BeginReviews(),
            "settings" => SettingsDesk(data),
            "website" => WebsiteDesk(data),
            "sms" => SmsDesk(data),
            "staff" => SplitDesk(data, "Staff", "Staff and service providers.", StaffTools(data)),
            "payroll" => PayrollDesk(data),
            "workorders" => WorkDesk(data),
            "budget" => BudgetDesk(data),
            _ => null,
        };
        // Screen names not listed above fall back to the general office view.
        if (screenRoot == null)
        {
            RenderOffice(data);
            return;
        }
        _host.Children.Clear();
        _host.Children.Add(screenRoot);
        // The status line is optional.
        if (_status != null)
        {
            _status.Text = WithStatus(JsonFields.S(data, "title"));
        }
    }

    private List<JsonElement> DeskRecs(JsonElement data) => JsonFields.List(data, "records");

    private JsonElement DeskAt(JsonElement data, int index)
    {
        List<JsonElement> records = DeskRecs(data);
        // An index out of range returns the default element, whose ValueKind is Undefined.
        return index >= 0 && index < records.Count ? records[index] : default;
    }

    // One record screen: a header with its tools above the body.
    private Control DeskShell(string title, string sub, Control? tools, Control body)
    {
        StackPanel header = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 8) };
        header.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            Foreground = BrushOf("#111827"),
        });
        // An empty subtitle adds no line.
        if (sub.Length > 0)
        {
            header.Children.Add(new TextBlock
            {
                Text = sub,
                FontSize = 12,
                Foreground = BrushOf("#475569"),
                TextWrapping = TextWrapping.Wrap,
            });
        }
        if (tools != null)
        {
            Release(tools);
            header.Children.Add(tools);
        }
        DockPanel root = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        Release(body);
        root.Children.Add(body);
        return root;
    }

    private Button DeskBtn(string label, string bg, Func<Task> work)
    {
        Button button = new Button
        {
            Content = label,
            Background = BrushOf(bg),
            Foreground = Brushes.White,
            BorderBrush = BrushOf("#0F172A"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 6),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        button.Classes.Add("solid");
        button.Click += (_, _) => Guard(work);
        return button;
    }

    private Button DeskGhost(string label, Func<Task> work)
    {
        Button button = new Button
        {
            Content = label,
            Background = Brushes.White,
            Foreground = BrushOf("#0F172A"),
            BorderBrush = BrushOf("#0F172A"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 6),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        button.Click += (_, _) => Guard(work);
        return button;
    }

    private StackPanel ToolRow(params Control[] items)
    {
        StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (Control c in items)
        {
            row.Children.Add(c);
        }
        return row;
    }

    private Border DeskCard(Control child) => new Border
    {
        Background = Brushes.White,
        BorderBrush = BrushOf("#1E293B"),
        BorderThickness = new Thickness(1.5),
        CornerRadius = new CornerRadius(12),
        ClipToBounds = true,
        Child = child,
    };

    private Control DeskTable(JsonElement data, Action<int> pick)
    {
        List<string> columns = JsonFields.Strings(data, "columns");
        List<JsonElement> records = DeskRecs(data);
        StackPanel table = new StackPanel();
        table.Children.Add(OfficeHeader(columns));
        if (records.Count == 0)
        {
            // The column header stays above the empty-list message.
            table.Children.Add(new TextBlock { Text = "Nothing on this list.", Margin = new Thickness(12, 16), Foreground = BrushOf("#64748B") });
        }
        for (int i = 0; i < records.Count; i++)
        {
            List<string> cells = JsonFields.Strings(records[i], "cells");
            bool selected = i == _deskPick;
            // Asks for at least one column, so a list with no column names still has a column to
            // place cells in.
            Grid line = new Grid { ColumnDefinitions = Star(Math.Max(1, columns.Count)) };
            for (int c = 0; c < Math.Max(columns.Count, cells.Count); c++)
            {
                TextBlock t = new TextBlock
                {
                    Text = c < cells.Count ? cells[c] : "",
                    FontSize = 13,
                    FontWeight = selected ? FontWeight.ExtraBold : FontWeight.SemiBold,
                    Foreground = StatusInk(c < cells.Count ? cells[c] : ""),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0),
                };
                // Cells beyond the column count all land in the last column. With three columns
                // and five cells, cells 2 to 4 share column 2.
                Grid.SetColumn(t, Math.Min(c, Math.Max(0, columns.Count - 1)));
                line.Children.Add(t);
            }
            // A for loop shares one `i` across all iterations, so each row's handler needs its own
            // copy to report the row that was clicked.
            int index = i;
            Border hit = new Border
            {
                Background = selected ? BrushOf("#EDE9FE") : (i % 2 == 1 ? BrushOf("#F8FAFC") : Brushes.White),
                BorderBrush = BrushOf("#E2E8F0"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 8),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = line,
            };
            hit.PointerPressed += (_, pressed) =>
            {
                // Only a left-button press picks a row.
                if (!pressed.GetCurrentPoint(hit).Properties.IsLeftButtonPressed)
                {
                    return;
                }
                // The pick is stored before the callback runs, so a redraw from the callback
                // already shows this row as selected.
                _deskPick = index;
                pick(index);
            };
            table.Children.Add(hit);
        }
        return new ScrollViewer { Content = table };
    }

    // The card for the record in hand.
    private Control DetailPane(string title, Control body)
    {
        Border card = new Border
        {
            Background = Brushes.White,
            BorderBrush = BrushOf("#1E293B"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12),
        };
        card.Child = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") },
                    body,
                },
            },
        };
        return card;
    }

    private static TextBlock DeskField(string label, string value) => new TextBlock
    {
        Text = label.ToUpperInvariant() + "\n" + (value.Length == 0 ? "—" : value),
        FontSize = 13,
        FontWeight = FontWeight.SemiBold,
        Foreground = BrushOf("#111827"),
        TextWrapping = TextWrapping.Wrap,
    };

    // ---- booking requests -----------------------------------------------

    private Control BookingsDesk(JsonElement data)
    {
        // Only the records of the status picked above are listed (a blank status counts as pending).
        List<JsonElement> records = DeskRecs(data).Where(new BookingStatusFilter { Owner = this }.IsMatchingStatus).ToList();
        StackPanel list = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 8) };
        if (_bookFlash.Length > 0)
        {
            list.Children.Add(new Border
            {
                Background = BrushOf("#FEF2F2"),
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8),
                Child = new TextBlock { Text = _bookFlash, Foreground = BrushOf("#B91C1C"), FontWeight = FontWeight.SemiBold, FontSize = 13, TextWrapping = TextWrapping.Wrap },
            });
            // The flash message is shown on one render only, then cleared.
            _bookFlash = "";
        }
        if (records.Count == 0)
        {
            list.Children.Add(new TextBlock
            {
                Text = _bookRejected ? "No rejected requests." : "No open booking requests.",
                Foreground = BrushOf("#64748B"),
                Margin = new Thickness(8),
            });
        }
        for (int i = 0; i < records.Count; i++)
        {
            JsonElement rec = records[i];
            int id = JsonFields.I(rec, "id");
            // The picked row is highlighted even when its box is not ticked. The checkbox itself
            // reflects only the ticks.
            bool ticked = _deskSel.Contains(id) || i == _deskPick;
            CheckBox box = new CheckBox { IsChecked = _deskSel.Contains(id), VerticalAlignment = VerticalAlignment.Center };
            int idx = i;
            box.IsCheckedChanged += (_, _) =>
            {
                // A null (indeterminate) state counts as unticked.
                if (box.IsChecked == true)
                {
                    _deskSel.Add(id);
                }
                else
                {
                    _deskSel.Remove(id);
                }
            };
            StackPanel text = new StackPanel { Spacing = 1 };
            text.Children.Add(new TextBlock { Text = JsonFields.S(rec, "name"), FontSize = 14, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") });
            text.Children.Add(new TextBlock { Text = JsonFields.S(rec, "when") + "   ·   " + JsonFields.S(rec, "service"), FontSize = 12, Foreground = BrushOf("#475569") });
            text.Children.Add(new TextBlock { Text = Phone(JsonFields.S(rec, "phone")) + (JsonFields.S(rec, "status").Length > 0 ? "   ·   " + JsonFields.S(rec, "status") : ""), FontSize = 12, Foreground = BrushOf("#1D4ED8") });
            Border line = new Border
            {
                Background = ticked ? BrushOf("#EDE9FE") : Brushes.White,
                BorderBrush = BrushOf("#1E293B"),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 6),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { box, text },
                },
            };
            line.PointerPressed += (_, pressed) =>
            {
                // Only a left-button press picks a request.
                if (!pressed.GetCurrentPoint(line).Properties.IsLeftButtonPressed)
                {
                    return;
                }
                _deskPick = idx;
                // Redraws from the data already in hand, without fetching the requests again.
                RenderMoreDesk(data);
            };
            list.Children.Add(line);
        }

        // _deskPick indexes the filtered list shown here, not the full record list. An index out
        // of range leaves the default element, which the next check treats as no selection.
        JsonElement pickedRec = _deskPick >= 0 && _deskPick < records.Count ? records[_deskPick] : default;
        StackPanel detail = new StackPanel { Spacing = 8 };
        if (pickedRec.ValueKind != JsonValueKind.Object)
        {
            detail.Children.Add(new TextBlock { Text = "Nothing selected", Foreground = BrushOf("#64748B") });
        }
        else
        {
            detail.Children.Add(DeskField("Request", JsonFields.S(pickedRec, "name")));
            detail.Children.Add(DeskField("When", JsonFields.S(pickedRec, "when")));
            detail.Children.Add(DeskField("Service", JsonFields.S(pickedRec, "service")));
            detail.Children.Add(DeskField("Phone", Phone(JsonFields.S(pickedRec, "phone"))));
            detail.Children.Add(DeskField("Email", JsonFields.S(pickedRec, "email")));
            detail.Children.Add(DeskField("Address", JsonFields.S(pickedRec, "address")));
            if (JsonFields.S(pickedRec, "note").Length > 0)
            {
                detail.Children.Add(DeskField("Note", JsonFields.S(pickedRec, "note")));
            }
            // The map frame stays hidden unless the request has an address, so a request without
            // one leaves no empty grey box.
            Image map = new Image { Height = 96, Stretch = Stretch.Uniform };
            Border mapFrame = new Border
            {
                Height = 100,
                Background = BrushOf("#E5E7EB"),
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
                IsVisible = false,
                Child = map,
            };
            detail.Children.Add(mapFrame);
            string addrForMap = JsonFields.S(pickedRec, "address");
            if (addrForMap.Length > 0)
            {
                mapFrame.IsVisible = true;
                // The map loads in the background after the card is built, filling the image once
                // it arrives.
                Guard(() => LoadOfficeMapAsync(addrForMap, map));
            }
            TextBox amount = new TextBox { Watermark = "Amount on approve", MinHeight = 32 };
            detail.Children.Add(amount);
            int id = JsonFields.I(pickedRec, "id");
            // The date is captured now for the schedule button below.
            string day = JsonFields.S(pickedRec, "date");
            TextBox reason = new TextBox { Watermark = "Why this request is declined", MinHeight = 64, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
            detail.Children.Add(new TextBlock { Text = "Add to schedule", FontWeight = FontWeight.Bold, Margin = new Thickness(0, 6, 0, 0) });
            // The decisions are BookingDetail's (MainWindow.BookingsDeskDetail.cs): approve, decline with its reason,
            // to_sales, and the flash line that says what was done.
            var decide = new BookingDetail { id = id, amount = amount, reason = reason, day = day, Parent = new BookingStatusFilter { Owner = this, data = data } };
            detail.Children.Add(ToolRow(
                DeskBtn("Accept and add", "#059669", decide.ApproveAsync),
                DeskBtn("Decline", "#BE123C", decide.DeclineAsync)));
            detail.Children.Add(DeskBtn("Send to Sales", "#6D28D9", decide.SendToSalesAsync));
            detail.Children.Add(reason);
            detail.Children.Add(DeskGhost("View this day's schedule", () => ScheduleOffice(day)));
        }

        ComboBox statusPick = new ComboBox { Width = 140, MinHeight = 34, ItemsSource = new[] { "pending", "approved", "rejected", "all" }, SelectedItem = _bookStatus };
        // SelectedItem is set in the initializer before this handler is attached, so building the
        // screen does not trigger a reload; only a change the user makes does.
        statusPick.SelectionChanged += async (_, _) =>
        {
            if (statusPick.SelectedItem is string picked)
            {
                _bookStatus = picked;
                await ShowScreen("bookings");
            }
        };
        Control tools = ToolRow(
            statusPick,
            DeskGhost("Refresh", () => ShowScreen("bookings")),
            DeskBtn("Approve selected", "#6D28D9", async () =>
            {
                if (_deskSel.Count == 0)
                {
                    Toast("Tick the requests to approve first");
                    return;
                }
                int done = 0;
                // Iterates a copy of the ticked ids, so the set can change during the awaits
                // without breaking the loop.
                foreach (int one in _deskSel.ToList())
                {
                    // Only decisions that report success are counted. With three ticked and one
                    // failing, the toast says "2 booking request noted and emailed".
                    done += await BookingDecision(one, true, "", "") ? 1 : 0;
                }
                // Reloads once, after all the decisions, not once per request.
                await ShowScreen("bookings");
                Toast(done + " booking request noted and emailed");
            }));

        // List on the left, a 12-pixel gap, and a detail card 340 pixels wide.
        Grid body = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,340") };
        body.Children.Add(DeskCard(new ScrollViewer { Content = list, Padding = new Thickness(8) }));
        Control right = DetailPane("Booking request", detail);
        Grid.SetColumn(right, 2);
        body.Children.Add(right);
        // The subtitle counts the rows shown, for example "4 pending".
        return DeskShell("Booking requests", records.Count + " " + _bookStatus, tools, body);
    }

    // ---- simple office desks: checklists --------------------------------

    // The office-call posts ({fn, ...}): a new checklist is checklist_save op new; other functions keep
    // the route. ack, when given, is toasted once the call succeeds.
    private async Task<JsonElement> SendPost(string route, object body, string? ack = null)
    {
        var keys = MvApi.Keys(body);
        var r = $"{keys.GetValueOrDefault("fn")}" == "tracer.new_list"
            ? await _api.Call("checklist_save", new(keys) { ["op"] = "new" })
            : await _api.PostApp(route, keys);
        if (ack != null) Toast(ack);
        return r;
    }

    private Control CheckButtons(JsonElement data)
    {
        Button blank = DeskBtn("New blank", "#6D28D9", async () =>
        {
            // Visibility is decided once when the button is built, so the role is checked again
            // when it is clicked.
            if (!OfficeAdmin())
            {
                Toast("Owner or admin only");
                return;
            }
            await SendPost("/api/office-call", new { fn = "tracer.new_list", kind = "checklist", @base = "" }, ack: "Blank checklist saved");
            await ShowScreen("checklists");
        });
        // Users who are not owner or admin never see this button.
        blank.IsVisible = OfficeAdmin();
        return ToolRow(
            blank,
            DeskGhost("Item library", async () =>
            {
                JsonElement library = await SendPost("/api/office-call", new { fn = "shifts.library_get", payload = new { } });
                // A reply that is not an object shows nothing.
                if (library.ValueKind != JsonValueKind.Object)
                {
                    return;
                }
                string text = JsonFields.S(library, "text");
                // Every property except ok, fn and text becomes a titled section. A property
                // "floors" holding ["mop","sweep"] adds a blank line, then "FLOORS", "mop" and
                // "sweep" on their own lines.
                foreach (JsonProperty p in library.EnumerateObject())
                {
                    if (p.Name is "ok" or "fn" or "text")
                    {
                        continue;
                    }
                    text += "\n\n" + p.Name.ToUpperInvariant() + "\n" + string.Join("\n", JsonFields.Strings(library, p.Name));
                }
                // Trim is used only to test for emptiness. Any non-blank text is shown as built.
                Toast(text.Trim().Length > 0 ? text : "The checklist item library is empty");
            }));
    }

    // booking_decide for one request; false (with the reason in a toast) when the server refused it.
    private async Task<bool> BookingDecision(int id, bool approve, string amount, string reason)
    {
        var args = new Dictionary<string, object?> { ["id"] = id, ["op"] = approve ? "approve" : "decline", ["reason"] = reason ?? "" };
        if (!string.IsNullOrWhiteSpace(amount)) args["amount"] = amount.Trim();
        try { await _api.Call("booking_decide", args); return true; }
        catch (Exception ex) { Toast(ex.Message, true); return false; }
    }

    // The request's day on the appointments screen.
    private Task ScheduleOffice(string day) => OpenScreen("appointments", null, day);

    // The map half of the address's place thumb.
    private async Task LoadOfficeMapAsync(string address, Image image)
    {
        var (_, map) = await LoadPlaceThumb(address);
        image.Source = map;
    }
}
