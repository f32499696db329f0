/*
 * Builds and wires the estimate editor's line rows, bill-to panel, people search and table header
 * inside MainWindow's nested EstimateEditorState. AddLine creates one row's controls, records them
 * in items and lines, and sends qty and price edits straight to RecalculateTotals, while the item
 * box's suggestion events go to the LineItemRow handlers. Typing in the who box runs
 * OnQueryChanged, which waits briefly, drops stale queries by token, calls the "estimate" API with
 * op search_people and builds result tiles on the UI thread. Clicking a hit made by AddSearchHit
 * calls SelectCustomer or SelectLead, which fill the bill-to block through ShowBillTo. The lockWho
 * flag keeps those code-driven writes to who from starting a new search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow
{
    private sealed partial class EstimateEditorState
    {
        // ── One estimate line: service (with suggestions), qty, rate, amount, remove ──
        internal void AddLine(string desc, string qty, string rate, string serviceId)
        {
            // Each row gets its own LineItemRow that points back to this editor, so its focus,
            // text, show-all and remove handlers can reach shared editor state.
            LineItemRow line = new LineItemRow();
            line.Owner = this;
            line.ItemBox = BillBox(desc, "Search or type a service…");
            line.QtyBox = BillBox(qty, "Qty");
            line.QtyBox.Width = 70;
            line.PriceBox = BillBox(rate, "Price");
            line.PriceBox.Width = 90;
            line.AmountText = new TextBlock { Width = 90, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") };
            // svcOf keys the service id by the item TextBox. Blank lines from OnAddLineClick store
            // an empty id.
            svcOf[line.ItemBox] = serviceId;
            line.suggest = new StackPanel { Spacing = 0 };
            Border suggestBox = new Border { Background = Brushes.White, BorderBrush = BrushOf("#C4B5FD"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) };
            // The suggestion list starts hidden, and the row's handlers fill the suggest panel;
            // the scroll viewer caps it at 220 pixels tall.
            suggestBox.IsVisible = false;
            suggestBox.Child = new ScrollViewer { MaxHeight = 220, Content = line.suggest };
            line.suggestBox = suggestBox;
            line.hold = false;
            line.suppressPick = false;
            line.ItemBox.GotFocus += line.OnGotFocus;
            line.ItemBox.TextChanged += line.OnTextChanged;
            line.ItemBox.LostFocus += line.OnLostFocus;
            // Only qty and price recalculate directly. Item text changes go to line.OnTextChanged
            // instead.
            line.QtyBox.TextChanged += (_, _) => RecalculateTotals();
            line.PriceBox.TextChanged += (_, _) => RecalculateTotals();
            Button showAll = new Button { Content = "▾", Width = 28, Background = Brushes.Transparent, Foreground = BrushOf("#5B21B6"), Cursor = new Cursor(StandardCursorType.Hand) };
            showAll.Click += line.OnShowAllClick;
            Grid itemCell = new Grid { ColumnDefinitions = new ColumnDefinitions("*,28") };
            StackPanel itemStack = new StackPanel { Spacing = 3 };
            itemStack.Children.Add(line.ItemBox);
            itemStack.Children.Add(line.suggestBox);
            itemCell.Children.Add(itemStack);
            Grid.SetColumn(showAll, 1);
            showAll.VerticalAlignment = VerticalAlignment.Top;
            itemCell.Children.Add(showAll);
            Button remove = new Button { Content = "×", Width = 28, Background = Brushes.Transparent, Foreground = BrushOf("#BE123C"), Cursor = new Cursor(StandardCursorType.Hand) };
            // The column widths match the control widths set above: item takes the rest, then qty
            // 70, price 90, amount 90 and remove 28.
            Grid row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,70,90,90,28") };
            row.Margin = new Thickness(0, 4, 0, 0);
            row.Children.Add(itemCell);
            Grid.SetColumn(line.QtyBox, 1); row.Children.Add(line.QtyBox);
            Grid.SetColumn(line.PriceBox, 2); row.Children.Add(line.PriceBox);
            Grid.SetColumn(line.AmountText, 3); row.Children.Add(line.AmountText);
            Grid.SetColumn(remove, 4); row.Children.Add(remove);
            line.row = row;
            remove.Click += line.OnRemoveClick;
            // The row is added to the visible items panel, and its four controls are also kept as
            // a tuple in lines.
            items.Children.Add(line.row);
            lines.Add((line.ItemBox, line.QtyBox, line.PriceBox, line.AmountText));
        }

        /// <summary>
        /// Any text change recalculates the whole estimate.
        /// </summary>
        internal void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            RecalculateTotals();
        }

        // ── Bill-to block ──
        internal void ShowBillTo(string name, string phone, string email, string address)
        {
            // An empty name shows the placeholder "Select a customer". Phone, email and address
            // lines are hidden when their text is empty.
            billName.Text = name.Length > 0 ? name : "Select a customer";
            billPhone.Text = phone;
            billPhone.IsVisible = phone.Length > 0;
            billEmail.Text = email;
            billEmail.IsVisible = email.Length > 0;
            billAddr.Text = address;
            billAddr.IsVisible = address.Length > 0;
            // whoEmail keeps the chosen contact's email apart from the displayed text.
            whoEmail = email;
        }

        internal void SelectCustomer(JsonElement snap)
        {
            // A customer is stored as a string id and leadId is reset to 0, so only one of the two
            // identifies the bill-to party. SelectLead does the reverse.
            clientId = JsonFields.I(snap, "id").ToString();
            leadId = 0;
            // lockWho is set around the write so OnQueryChanged returns at once instead of
            // searching for the chosen name.
            lockWho = true;
            who.Text = PersonName(snap);
            lockWho = false;
            ShowBillTo(PersonName(snap), JsonFields.S(snap, "phone"), JsonFields.S(snap, "email"), PersonAddress(snap));
            // The job address is filled from the person only when it is blank, so an address
            // already typed is kept.
            if (string.IsNullOrWhiteSpace(addr.Text)) addr.Text = PersonAddress(snap);
            hits.Children.Clear();
        }

        /// <summary>
        /// This mirrors SelectCustomer, but it stores a numeric leadId and clears clientId.
        /// </summary>
        internal void SelectLead(JsonElement snap)
        {
            leadId = JsonFields.I(snap, "id");
            clientId = "";
            lockWho = true;
            who.Text = PersonName(snap);
            lockWho = false;
            ShowBillTo(PersonName(snap), JsonFields.S(snap, "phone"), JsonFields.S(snap, "email"), PersonAddress(snap));
            if (string.IsNullOrWhiteSpace(addr.Text)) addr.Text = PersonAddress(snap);
            hits.Children.Clear();
        }

        // ── "Add new lead" card, pre-filled from what was typed in the search box ──
        internal void OpenNewCustomerForm(string q)
        {
            LeadForm form = new LeadForm();
            form.Owner = this;
            // A null query becomes empty, which gives a form with every field blank.
            q = (q ?? "").Trim();
            bool isEmail = q.Contains('@');
            // A query counts as a phone only if it is non-empty and made of digits, spaces,
            // parentheses, '+' or '-', e.g. "(555) 010-0100". A phone query is not copied into any
            // field. It only stops the name split below.
            bool isPhone = q.Length > 0 && q.All(c => char.IsDigit(c) || c is ' ' or '(' or ')' or '+' or '-');
            string first = "", last = "";
            if (!isEmail && !isPhone)
            {
                // Name split: "Ann Marie Lee" gives first "Ann" and last "Marie Lee". A single
                // word fills only the first name.
                string[] parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 0) first = parts[0];
                if (parts.Length > 1) last = string.Join(' ', parts.Skip(1));
            }
            form.FirstNameBox = BillBox(first, "First name");
            form.LastNameBox = BillBox(last, "Last name");
            form.phone = BillBox("", "Phone");
            form.email = BillBox(isEmail ? q : "", "Email");
            form.street = BillBox("", "Address");
            form.city = BillBox("", "City");
            form.StateBox = BillBox("", "ST");
            form.zip = BillBox("", "ZIP");
            Grid nameRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
            nameRow.Children.Add(form.FirstNameBox);
            Grid.SetColumn(form.LastNameBox, 1);
            nameRow.Children.Add(form.LastNameBox);
            Grid cityRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,70,90") };
            cityRow.Children.Add(form.city);
            Grid.SetColumn(form.StateBox, 1);
            cityRow.Children.Add(form.StateBox);
            Grid.SetColumn(form.zip, 2);
            cityRow.Children.Add(form.zip);
            Button create = new Button();
            create.Classes.Add("solid");
            create.Content = "Add & use on estimate";
            create.HorizontalAlignment = HorizontalAlignment.Left;
            create.Click += form.OnCreateClick;
            StackPanel body = new StackPanel { Spacing = 8 };
            body.Children.Add(new TextBlock { Text = "Create a lead and use them on this estimate.", TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#334155") });
            body.Children.Add(nameRow);
            body.Children.Add(form.phone);
            body.Children.Add(form.email);
            body.Children.Add(form.street);
            body.Children.Add(cityRow);
            body.Children.Add(create);
            // The form is shown as a card titled "Add new lead". Creation is handled by
            // form.OnCreateClick.
            Owner.ShowCard("Add new lead", body, 460, false);
        }

        // ── People search while typing in the bill-to box (debounced, latest query wins) ──
        internal async void OnQueryChanged(object sender, TextChangedEventArgs e)
        {
            // A new HomeTilesBuilder is made for each keystroke and holds that query and its
            // results.
            HomeTilesBuilder search = new HomeTilesBuilder();
            search.Owner = this;
            if (lockWho) return;
            // Each change raises findToken, so any earlier search still waiting or in flight sees
            // a newer token and gives up.
            int token = ++findToken;
            search.Query = who.Text?.Trim() ?? "";
            // Queries shorter than two characters clear the hits without calling the API. The
            // token bump still cancels pending searches.
            if (search.Query.Length < 2) { hits.Children.Clear(); return; }
            // This 160 ms pause debounces typing. Only the last change in a burst gets past the
            // token check.
            await Task.Delay(160);
            if (token != findToken) return;
            try
            {
                search.data = await Owner._api.Call("estimate", new Dictionary<string, object> { ["op"] = "search_people", ["q"] = search.Query });
            }
            catch { return; }
            // The token is checked again because the user may have typed while the call was in
            // flight.
            if (token != findToken) return;
            await Dispatcher.UIThread.InvokeAsync(search.BuildTiles);
        }

        internal void AddSearchHit(JsonElement snap, string kind)
        {
            // Only non-empty parts are joined. A person with just a phone and a city shows "phone
            // · city" with no empty separators.
            string details = string.Join(" · ", new[] { JsonFields.S(snap, "phone"), JsonFields.S(snap, "email"), JsonFields.S(snap, "city") }.Where(s => s.Length > 0));
            // Any kind other than "lead" is shown and selected as a customer.
            string tag = kind == "lead" ? "LEAD" : "CUSTOMER";
            string color = kind == "lead" ? "#B45309" : "#6D28D9";
            Button hit = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Brushes.White, BorderBrush = BrushOf("#E5E7EB"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(8, 4)
            };
            StackPanel text = new StackPanel();
            text.Children.Add(new TextBlock { Text = PersonName(snap) + "   " + tag, FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf(color) });
            text.Children.Add(new TextBlock { Text = details, FontSize = 11, Foreground = BrushOf("#64748B"), TextTrimming = TextTrimming.CharacterEllipsis });
            hit.Content = text;
            // The snapshot is captured by the closure, so the click selects exactly the person
            // this tile was built for.
            hit.Click += (_, _) =>
            {
                if (kind == "lead") { SelectLead(snap); return; }
                SelectCustomer(snap);
            };
            hits.Children.Add(hit);
        }

        internal Button CreateActionButton(string text, string bg, string fg, bool border, Func<Task> go)
        {
            // The handler object carries the async action, and its OnRunClick runs go when the
            // button is clicked.
            EstimateButtonHandler handler = new EstimateButtonHandler();
            handler.Owner = this;
            handler.GuardedAction = go;
            Button b = EstBtn(text, bg, fg, border);
            b.Click += handler.OnRunClick;
            return b;
        }

        internal async void OnGuardedClick(object sender, RoutedEventArgs e)
        {
            // Guard wraps the note action, which is awaited here because async void handlers can't
            // be awaited by the caller.
            await Owner.Guard(DesktopEstimateNoteAsync);
        }

        internal void OnRecentClick(object sender, RoutedEventArgs e)
        {
            Owner.OpenRecentQuotes();
        }

        /// <summary>
        /// Print and save share PrintEstimateFlow. True prints and false only saves.
        /// </summary>
        internal Task PrintAsync() => PrintEstimateFlow(true);

        internal Task SaveAsync() => PrintEstimateFlow(false);

        internal void OnAddLineClick(object sender, RoutedEventArgs e)
        {
            // A new blank line defaults to quantity 1 with no rate and no service id.
            AddLine("", "1", "", "");
            RecalculateTotals();
        }

        internal void AddHeaderCell(string text, int col)
        {
            // Header cells go into lineHead at the given grid column, with white bold text.
            TextBlock cell = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeight.Black, Foreground = Brushes.White };
            cell.Margin = new Thickness(8, 6);
            Grid.SetColumn(cell, col);
            lineHead.Children.Add(cell);
        }
    }
}
