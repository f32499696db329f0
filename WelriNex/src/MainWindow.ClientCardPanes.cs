using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    // ── Customers ─────────────────────────────────────────────────

    private void OpenBlankClient()
    {
        var first = Box("", "First name");
        var last = Box("", "Last name");
        var email = Box("", "Email");
        var phone = Box("", "Phone");
        var phoneType = Choice(PhoneTypes, "Mobile");
        var address = Box("", "Address");
        var city = Box("", "City");
        var state = Box("", "State");
        var zip = Box("", "Zip");
        // Without loaded client types, a built-in list is offered. The default is the first loaded
        // type, or "One-time Customer".
        var type = Choice(_clientTypes.Count > 0
            ? _clientTypes
            : new List<string>
            {
                "One-time Customer",
                "Lead",
                "Recurring Customer - Weekly",
                "Commercial",
                "Residential"
            }, _clientTypes.Count > 0 ? _clientTypes[0] : "One-time Customer");
        var source = Choice(_clientSources, "");
        var pickup = Flag("Pickup keys", false);
        var ret = Flag("Return keys", false);
        var bring = Flag("Bring keys", false);

        var save = Solid("Save client", "#16A34A");
        save.Click += async (_, _) =>
        {
            var p = NewProfile();
            p.first = first.Text ?? "";
            p.last = last.Text ?? "";
            p.email = email.Text ?? "";
            p.address = address.Text ?? "";
            p.city = city.Text ?? "";
            p.state = state.Text ?? "";
            p.zip = zip.Text ?? "";
            // Uses the selected item, otherwise whatever text the control holds, otherwise empty.
            p.type = type.SelectedItem as string ?? type.Text ?? "";
            p.source = source.SelectedItem as string ?? source.Text ?? "";
            p.pickup = pickup.IsChecked == true;
            p.returned = ret.IsChecked == true;
            p.bring = bring.IsChecked == true;
            var phoneText = (phone.Text ?? "").Trim();
            var label = phoneType.SelectedItem as string ?? "";
            // One phone row is always added, even with an empty number. The label defaults to
            // Mobile when no type is chosen.
            p.phones.Add(new PhoneRow
            {
                number = phoneText,
                label = label.Length > 0 ? label : "Mobile"
            });

            var res = await Api.PostAsync("/office/customer", p);
            // A save counts only when the reply has an id; the new client's popup then opens in
            // place of this sheet.
            if (res.data is JsonElement el && el.TryGetProperty("id", out var id))
            {
                // GetInt32 throws if the id is not an integer number. The board takes the new row in
                // first, as a Details save does.
                await FillClientRows();
                await OpenClientEditor(id.GetInt32());
                return;
            }
            Toast("Could not save client");
        };

        var col = new StackPanel { Spacing = 4, Width = 420 };
        col.Children.Add(new TextBlock { Text = "New client", FontSize = 18, FontWeight = FontWeight.Bold });
        col.Children.Add(Label("First"));
        col.Children.Add(first);
        col.Children.Add(Label("Last"));
        col.Children.Add(last);
        col.Children.Add(Label("Email"));
        col.Children.Add(email);
        col.Children.Add(Label("Phone"));
        col.Children.Add(phone);
        col.Children.Add(Label("Phone type"));
        col.Children.Add(phoneType);
        col.Children.Add(Label("Address"));
        col.Children.Add(address);
        col.Children.Add(Label("City"));
        col.Children.Add(city);
        col.Children.Add(Label("State"));
        col.Children.Add(state);
        col.Children.Add(Label("Zip"));
        col.Children.Add(zip);
        col.Children.Add(Label("Client type"));
        col.Children.Add(type);
        col.Children.Add(Label("Marketing source"));
        col.Children.Add(source);
        col.Children.Add(pickup);
        col.Children.Add(ret);
        col.Children.Add(bring);
        col.Children.Add(save);
        ShowSheet(col, 480);
    }

    // A new client as client_save takes it: Api.PostAsync sends these properties as its keys,
    // the first phone row as phone and phone_type.
    private sealed class ClientProfile
    {
        [JsonPropertyName("first_name")] public string first { get; set; } = "";
        [JsonPropertyName("last_name")] public string last { get; set; } = "";
        public string email { get; set; } = "";
        public string address { get; set; } = "";
        public string city { get; set; } = "";
        public string state { get; set; } = "";
        public string zip { get; set; } = "";
        public string type { get; set; } = "";
        [JsonPropertyName("marketing_source")] public string source { get; set; } = "";
        [JsonPropertyName("pickup_keys")] public bool pickup { get; set; }
        [JsonPropertyName("return_keys")] public bool returned { get; set; }
        [JsonPropertyName("bring_keys")] public bool bring { get; set; }
        [JsonIgnore] public List<PhoneRow> phones { get; } = new();
        public string phone => phones.Count > 0 ? phones[0].number : "";
        public string phone_type => phones.Count > 0 ? phones[0].label : "";
    }

    private sealed class PhoneRow
    {
        public string number = "";
        public string label = "";
    }

    private static ClientProfile NewProfile() => new();

    // Head and body cells of the client invoice table.
    private static void InvHead(Grid row, string text, int col)
    {
        var t = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeight.Black, Foreground = BrushOf("#5B21B6"), Margin = new Avalonia.Thickness(10, 8) };
        Grid.SetColumn(t, col);
        row.Children.Add(t);
    }

    private static void InvCell(Grid row, string text, int col)
    {
        var t = new TextBlock { Text = text, FontSize = 13, Foreground = BrushOf("#0F172A"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Avalonia.Thickness(10, 6) };
        Grid.SetColumn(t, col);
        row.Children.Add(t);
    }

    // One figure tile over the client's credits.
    private static void CreditCard(Panel host, string label, string value, string color)
    {
        var s = new StackPanel { Spacing = 2 };
        s.Children.Add(new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#64748B") });
        s.Children.Add(new TextBlock { Text = value, FontSize = 18, FontWeight = FontWeight.Black, Foreground = BrushOf(color) });
        host.Children.Add(new Border { Background = Brushes.White, BorderBrush = BrushOf("#E5E7EB"), BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(10), Padding = new Avalonia.Thickness(12, 8), Child = s });
    }

    // ── Customer tabs ────────────────────────────────────────────

    private Control InvoicePane(int clientId, List<JsonElement> invoices)
    {
        var col = new StackPanel { Spacing = 8 };
        col.Children.Add(new TextBlock
        {
            Text = "Open a row for the invoice. Mark paid records the balance the same way the web card does.",
            FontSize = 12,
            Foreground = BrushOf("#64748B"),
            TextWrapping = TextWrapping.Wrap
        });
        var table = new StackPanel { Spacing = 0 };
        // Header and rows share this column layout so they line up; the sixth Auto column holds
        // only the Mark paid button.
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,Auto"), Background = BrushOf("#F5F3FF") };
        InvHead(head, "NUMBER", 0);
        InvHead(head, "DATE", 1);
        InvHead(head, "STATUS", 2);
        InvHead(head, "TOTAL", 3);
        InvHead(head, "PAID", 4);
        table.Children.Add(new Border
        {
            BorderBrush = BrushOf("#6D28D9"),
            BorderThickness = new Avalonia.Thickness(0, 0, 0, 2),
            Child = head
        });
        // With no invoices the loop below adds nothing, so this line is the whole table body.
        if (invoices.Count == 0)
        {
            table.Children.Add(new TextBlock { Text = "No invoices.", Margin = new Avalonia.Thickness(10, 14), Foreground = BrushOf("#64748B") });
        }
        for (var i = 0; i < invoices.Count; i++)
        {
            // The clone stays valid after the document behind the list is disposed, so the click
            // handlers below can still read this row.
            var snapshot = invoices[i].Clone();
            var id = JsonFields.I(snapshot, "id");
            var due = JsonFields.D(snapshot, "due");
            var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,Auto"), MinHeight = CalSlot };
            InvCell(line, JsonFields.S(snapshot, "number"), 0);
            InvCell(line, ShortDate(JsonFields.S(snapshot, "date")), 1);
            InvCell(line, JsonFields.S(snapshot, "status"), 2);
            InvCell(line, JsonFields.S(snapshot, "total"), 3);
            InvCell(line, JsonFields.S(snapshot, "paid"), 4);
            var open = new Border
            {
                BorderBrush = BrushOf("#E5E7EB"),
                BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
                Background = i % 2 == 0 ? Brushes.White : BrushOf("#FAFAF9"),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = line
            };
            // Balances under a cent count as settled, so a rounding leftover such as 0.004 shows
            // no Mark paid button. Only office admins get the button.
            if (due > 0.009 && OfficeAdmin())
            {
                var pay = Solid("Mark paid", "#059669");
                pay.Margin = new Avalonia.Thickness(0, 4, 6, 4);
                // The desktop_api mark-paid (client_invoice_paid, MainWindow.ClientInvoiceCreditEstimates.cs) records the balance.
                pay.Click += new MarkPaidClosure { invId = id, Parent = new CellRowBuilder { HeaderBuilder = new ClientInvoicesScope { Owner = this, clientId = clientId }, openId = id } }.OnMarkPaidClicked;
                Grid.SetColumn(pay, 5);
                line.Children.Add(pay);
            }
            var openInv = id;
            // The sheet closes first, so the invoice is not opened behind it.
            open.PointerPressed += async (_, _) => { CloseClientSheet(); await OpenInvoice(openInv); };
            table.Children.Add(open);
        }
        // Clipping keeps the striped row backgrounds inside the rounded corners.
        col.Children.Add(new Border { BorderBrush = BrushOf("#E5E7EB"), BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(10), ClipToBounds = true, Child = table });
        return col;
    }

    private Control CreditPane(int clientId, JsonElement data)
    {
        var credits = JsonFields.List(data, "credits");
        var gifts = JsonFields.List(data, "gifts");
        // Gift cards may come under either key; "gift_cards" is used only when "gifts" is empty.
        if (gifts.Count == 0)
        {
            gifts = JsonFields.List(data, "gift_cards");
        }
        var payments = JsonFields.List(data, "payments");
        var balance = JsonFields.D(data, "credit_balance");
        var col = new StackPanel { Spacing = 10 };

        // Amounts up top — credit balance, account balance, and how many gift cards are on it.
        var amount = Box("", "Amount");
        amount.Width = 120;
        var note = Box("", "Note — credit, refund, or gift");
        var add = Solid("Add credit", "#6D28D9");
        var cards = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The credit dialog's save (MainWindow.ClientInvoiceCreditEstimates.cs): the amount is checked, then client_credit under Guard.
        add.Click += new CreditDialogClosure { Owner = this, amount = amount, note = note, clientId = clientId, cards = cards }.OnCreditClicked;
        CreditCard(cards, "CREDIT BALANCE", Money(balance), "#5B21B6");
        CreditCard(cards, "ACCOUNT BALANCE", Money(JsonFields.D(data, "account_balance")), "#0F172A");
        CreditCard(cards, "GIFT CARDS", gifts.Count.ToString(), "#047857");
        col.Children.Add(cards);

        col.Children.Add(new TextBlock { Text = "Credits", FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") });
        col.Children.Add(EditorTable(new[] { "DATE", "AMOUNT", "NOTE" }, credits.Select(c => new Control[]
        {
            CellText(JsonFields.S(c, "date")),
            CellText(JsonFields.S(c, "amount")),
            CellText(JsonFields.S(c, "note"))
        }), null, "No credits on file."));
        // The add-credit controls are shown only to office admins, though their handler is always
        // wired.
        if (OfficeAdmin())
        {
            col.Children.Add(new TextBlock { Text = "Add credit or gift value", FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") });
            col.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { amount, note, add } });
        }
        if (gifts.Count > 0)
        {
            col.Children.Add(new TextBlock { Text = "Gift cards", FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") });
            col.Children.Add(EditorTable(new[] { "CODE", "BALANCE", "STATUS" }, gifts.Select(g => new Control[]
            {
                CellText(JsonFields.S(g, "code").Length > 0 ? JsonFields.S(g, "code") : JsonFields.S(g, "number")),
                CellText(JsonFields.S(g, "balance").Length > 0 ? JsonFields.S(g, "balance") : JsonFields.S(g, "amount")),
                CellText(JsonFields.S(g, "status"))
            }), null, "No gift cards."));
        }
        if (payments.Count > 0)
        {
            col.Children.Add(new TextBlock { Text = "Payments", FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") });
            col.Children.Add(EditorTable(new[] { "DATE", "AMOUNT", "METHOD" }, payments.Select(p => new Control[]
            {
                CellText(JsonFields.S(p, "date")),
                CellText(JsonFields.S(p, "amount").Length > 0 ? JsonFields.S(p, "amount") : Money(JsonFields.D(p, "amount"))),
                CellText(JsonFields.S(p, "method").Length > 0 ? JsonFields.S(p, "method") : JsonFields.S(p, "type"))
            }), null, "No payments."));
        }
        return col;
    }

    private Control ListPane(List<JsonElement> rows, string empty, Func<JsonElement, Control> row)
    {
        var stack = new StackPanel { Spacing = 4 };
        // The placeholder is shown only when there are no rows; otherwise each row is built by the
        // caller's function.
        if (rows.Count == 0)
        {
            stack.Children.Add(Empty(empty));
        }
        foreach (var r in rows)
        {
            stack.Children.Add(row(r));
        }
        return stack;
    }

    // ── Hover card — information, never a window in the way ──────

    private Button LineButton(string text, Action go)
    {
        var icon = new Button
        {
            Background = Brushes.White,
            BorderBrush = BrushOf("#E5E7EB"),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Avalonia.Thickness(8, 6),
            Content = new TextBlock { Text = text, FontSize = 12, Foreground = BrushOf("#111827") },
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        icon.Click += (_, _) => go();
        return icon;
    }

    private void OpenQuote(JsonElement rec)
    {
        var id = JsonFields.I(rec, "id");
        var name = JsonFields.S(rec, "name");
        // Cloned so the estimate buttons can pass the client record after the source document is
        // gone.
        var snap = rec.Clone();
        var win = DeskWindow("Estimates", 440, 520);
        var list = new StackPanel { Spacing = 6 };
        var scroll = new ScrollViewer { Content = list, MaxHeight = 340 };
        var newEst = Solid("New estimate", "#6D28D9");
        newEst.HorizontalAlignment = HorizontalAlignment.Stretch;
        // A new estimate for this client opens in the estimate editor (MainWindow.ApptConfirmEmailMonitor.cs OpenEstimateForClient).
        newEst.Click += (_, _) =>
        {
            win.Close();
            _ = Guard(() => OpenEstimateForClient(snap));
        };
        var no = WhiteBtn("Cancel");
        no.Click += (_, _) => win.Close();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { no, newEst } };
        win.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = "Estimates", FontSize = 16, FontWeight = FontWeight.Black, Foreground = BrushOf("#5B21B6") },
                new TextBlock { Text = name.Length > 0 ? "For " + name : "View prior estimates or start a new one.", FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap },
                scroll,
                row
            }
        };
        list.Children.Add(new TextBlock { Text = "Loading…", Foreground = BrushOf("#64748B"), Margin = new Avalonia.Thickness(0, 12) });
        // The window is shown first with a loading line, then filled in by the request below.
        Pop(win);
        Guard(async () =>
        {
            var res = await Api.PostAsync("/office/quote_detail", new Dictionary<string, object?>
            {
                { "id", id }
            });
            // Removes the loading line before either the error or the list is added.
            list.Children.Clear();
            if (res.data is not JsonElement el || JsonFields.B(el, "error"))
            {
                list.Children.Add(new TextBlock { Text = "Could not load estimates.", Foreground = BrushOf("#BE123C") });
                return;
            }
            var estimates = JsonFields.List(el, "estimates");
            if (estimates.Count == 0)
            {
                list.Children.Add(new TextBlock { Text = "No estimates for this client yet — use New estimate below.", Foreground = BrushOf("#64748B"), FontSize = 13, TextWrapping = TextWrapping.Wrap });
                return;
            }
            foreach (var est in estimates)
            {
                var estId = JsonFields.I(est, "id");
                var when = JsonFields.S(est, "created");
                var svc = JsonFields.S(est, "service");
                var lb = new Button
                {
                    Background = BrushOf("#F5F3FF"),
                    BorderBrush = BrushOf("#E5E7EB"),
                    BorderThickness = new Avalonia.Thickness(1),
                    CornerRadius = new Avalonia.CornerRadius(8),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Avalonia.Thickness(10, 8),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Content = new StackPanel
                    {
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock { Text = (when.Length > 0 ? when : "ESTIMATE") + (svc.Length > 0 ? " · " + svc : ""), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#111827") },
                            new TextBlock { Text = Money(JsonFields.D(est, "final")), FontSize = 14, FontWeight = FontWeight.Black, Foreground = BrushOf("#5B21B6") }
                        }
                    }
                };
                lb.Click += async (_, _) =>
                {
                    Toast("Loading estimate…");
                    // The client record is passed along so the loaded estimate keeps its client.
                    await ShowEstimateEditor(est.Clone(), snap, default, "");
                };
                list.Children.Add(lb);
            }
        });
    }

    private void ShowClientHover(Control anchor, JsonElement rec)
    {
        if (_fly is null)
        {
            return;
        }
        var seq = ++_hoverSeq;
        var snap = rec.Clone();
        _fly.PlacementTarget = anchor;

        // The post runs after the current input handling, so the pointer may already be on another
        // row; if the flyout is no longer placed on this anchor, nothing is drawn and a stale card
        // never shows.
        Dispatcher.UIThread.Post(() =>
        {
            if (!ReferenceEquals(_fly.PlacementTarget, anchor))
            {
                return;
            }
            var name = JsonFields.S(snap, "name");
            if (name.Length == 0)
            {
                // Falls back to first and last name; trimming drops the stray space when one is
                // missing.
                name = (JsonFields.S(snap, "first_name") + " " + JsonFields.S(snap, "last_name")).Trim();
            }
            var phone = JsonFields.S(snap, "phone");
            // Without a top-level phone, takes the first non-empty number in the phones array.
            if (phone.Length == 0 && snap.TryGetProperty("phones", out var ph) && ph.ValueKind == JsonValueKind.Array)
            {
                foreach (var p in ph.EnumerateArray())
                {
                    phone = JsonFields.S(p, "number");
                    if (phone.Length > 0)
                    {
                        break;
                    }
                }
            }
            // Joins only the parts that are present, so a missing city leaves no double space.
            var addr = string.Join(" ", new[] { JsonFields.S(snap, "address"), JsonFields.S(snap, "city"), JsonFields.S(snap, "zip") }
                .Where(v => v.Length > 0));
            // The board's rows carry the client type as "type", as the rest of the code reads it.
            var type = JsonFields.S(snap, "type");

            var card = new StackPanel { Spacing = 3 };
            card.Children.Add(new TextBlock { Text = name.Length > 0 ? name : "Customer", FontSize = 14, FontWeight = FontWeight.Black, Foreground = BrushOf("#0F172A") });
            if (addr.Length > 0)
            {
                card.Children.Add(new TextBlock { Text = addr, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap, MaxWidth = 280 });
            }
            if (phone.Length > 0)
            {
                card.Children.Add(new TextBlock { Text = Phone(phone), FontSize = 13, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6D28D9") });
            }
            if (type.Length > 0)
            {
                card.Children.Add(new TextBlock { Text = Nice(type), FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6D28D9") });
            }
            card.Children.Add(new TextBlock { Text = "Click the row to open the profile", FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#94A3B8") });
            _fly.Child = new Border
            {
                Background = Brushes.White,
                BorderBrush = BrushOf("#C4B5FD"),
                BorderThickness = new Avalonia.Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(10),
                Padding = new Avalonia.Thickness(12, 10),
                IsHitTestVisible = false,
                Child = card
            };
            _fly.IsOpen = true;
        });
    }

    private void HideClientHover(Control anchor)
    {
        _hoverSeq++;
        // Closes only when the flyout still belongs to this anchor, so leaving an earlier row
        // cannot close the card just opened for the next one.
        if (_fly is not null && ReferenceEquals(_fly.PlacementTarget, anchor))
        {
            _fly.IsOpen = false;
        }
    }

    // A stored client type as words: "recurring_weekly" reads "Recurring weekly".
    private static string Nice(string raw)
    {
        var t = raw.Replace('_', ' ').Replace('-', ' ').Trim();
        return t.Length == 0 ? t : char.ToUpperInvariant(t[0]) + t[1..];
    }

    private void OpenDelete(int id, string name)
    {
        var info = new StackPanel { Spacing = 3 };
        info.Children.Add(new TextBlock
        {
            Text = "Checking related records…",
            TextWrapping = TextWrapping.Wrap,
            Foreground = BrushOf("#475569"),
            FontSize = 13
        });
        var confirmStep = new StackPanel { Spacing = 6, IsVisible = false };
        var confirm = Box("", "D");
        confirmStep.Children.Add(new TextBlock { Text = "Type D to confirm permanent delete", Foreground = BrushOf("#9F1239"), FontWeight = FontWeight.ExtraBold, FontSize = 13 });
        confirmStep.Children.Add(confirm);
        var cont = Solid("Continue", "#BE123C");
        var go = Solid("Delete permanently", "#9F1239");
        go.IsVisible = false;
        var cancel = WhiteBtn("Cancel");
        cancel.Click += (_, _) => ClosePop();
        cont.Click += (_, _) =>
        {
            confirmStep.IsVisible = true;
            // Trimmed exact match, so " D " passes but "d" or "Delete" does not; the delete button
            // stays hidden until it matches.
            var good = (confirm.Text ?? "").Trim() == "D";
            go.IsVisible = good;
            Toast(good ? "Ready to delete" : "Type D");
        };
        go.Click += async (_, _) =>
        {
            // Checked again because the box can be edited after Continue revealed this button.
            if ((confirm.Text ?? "").Trim() != "D")
            {
                Toast("Type D first");
                return;
            }
            var res = await Api.PostAsync("/office/customer_delete", new Dictionary<string, object?>
            {
                { "id", id },
                { "confirm", "D" }
            });
            // A refused or empty reply deleted nothing; the sheet stays open.
            if (res.data is not JsonElement el)
            {
                Toast("Could not delete customer");
                return;
            }
            var msg = JsonFields.S(el, "message");
            Toast(string.IsNullOrEmpty(msg) ? "Deleted" : msg);
            ClosePop();
            // The list is reloaded only when it is the visible screen; the board keeps its own
            // search text.
            if (_screen == "clients")
            {
                await RenderClientsBoard();
            }
        };
        var col = new StackPanel
        {
            Spacing = 8,
            Width = 460,
            Children =
            {
                new TextBlock { Text = "Delete customer", FontSize = 16, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#9F1239") },
                new TextBlock { Text = "Delete " + name + "? This removes them from the customer list.", TextWrapping = TextWrapping.Wrap, FontSize = 14, Foreground = BrushOf("#0F172A") },
                info,
                confirmStep,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { cancel, cont, go } }
            }
        };
        ShowSheet(col, 520);
        // Not awaited. The sheet appears at once with "Checking related records…" and the counts
        // replace that text when the response arrives.
        _ = Client_Delete(info, id);
    }

    private async Task LoadDeletePreview(int id, StackPanel info)
    {
        // Same endpoint as the real delete, but with an empty confirm; the real delete sends "D".
        // The counts read below come from this response.
        var res = await Api.PostAsync("/office/customer_delete", new Dictionary<string, object?>
        {
            { "id", id },
            { "confirm", "" }
        });
        info.Children.Clear();
        if (res.data is not JsonElement el)
        {
            info.Children.Add(new TextBlock { Text = "Could not read related records.", TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#BE123C") });
            return;
        }
        var body = new StringBuilder();
        if (JsonFields.B(el, "started"))
        {
            // Lines are added only for effects that apply; the fallback text below covers the case
            // where none do.
            body.Append("Job counters will be reset.\n");
        }
        if (JsonFields.I(el, "deleted_invoices") > 0)
        {
            body.Append(JsonFields.I(el, "deleted_invoices")).Append(" linked invoice(s) will be deleted.\n");
        }
        if (JsonFields.I(el, "kept_invoices") > 0)
        {
            body.Append(JsonFields.I(el, "kept_invoices")).Append(" invoice(s) are paid — the customer will be marked Archived instead of deleted.\n");
        }
        // An empty body means no flag or count applied.
        if (body.Length == 0)
        {
            body.Append("No linked jobs, invoices, or payments found.");
        }
        info.Children.Add(new TextBlock { Text = body.ToString(), TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#0F172A"), FontSize = 14 });
    }
}
