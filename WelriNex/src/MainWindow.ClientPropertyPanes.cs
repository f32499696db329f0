using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelriNex;

public partial class MainWindow : Window
{
    // =============================================================
    // Estimates / properties / phones / reviews
    // =============================================================

    Control EstimatePane(int clientId, string name, List<System.Text.Json.JsonElement> rows,
        string email = "", string first = "")
    {
        var root = new StackPanel { Spacing = 8 };
        // The estimate desk opens a new estimate for this client, or a row's saved one
        // (EstimateOpenContext, MainWindow.PropertiesAndStaffEditor.cs: estimate op=get / a new one seeded with the client).
        var ctx = new EstimateOpenContext { Owner = this, clientId = clientId, name = name };
        var add = Solid("New estimate", "#6D28D9");
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Click += ctx.OnOpenEstimateClick;
        root.Children.Add(add);
        root.Children.Add(EditorTable(new[] { "NUMBER", "DATE", "STATUS", "TOTAL" },
            rows.Select(e => new Control[] {
                CellText(JsonFields.S(e, "number")), CellText(ShortDate(JsonFields.S(e, "date"))),
                CellText(JsonFields.S(e, "status")), CellText(JsonFields.S(e, "total"))
            }),
            rows.Select(ctx.BuildEstimateOpener).ToList(),
            "No estimates yet. Click a row to email it."));
        return root;
    }

    Control PropertyPane(int clientId, List<System.Text.Json.JsonElement> rows,
        Func<(string, string, string, string, string)> main = null)
    {
        // The list with its add, modify, primary and remove buttons (MainWindow.PropertiesAndStaffEditor.cs).
        var list = new PropertyListPanel { host = new StackPanel { Spacing = 0 }, Owner = this, clientId = clientId, main = main };
        list.RenderProperties(rows);
        return list.host;
    }

    // Desktop property editor: one block of rows per additional property.
    Control DesktopPropertyList(int clientId, List<System.Text.Json.JsonElement> rows,
        Func<(string, string, string, string, string)> main)
    {
        var host = new StackPanel { Spacing = 0 };
        void RenderProperties(List<System.Text.Json.JsonElement> list)
        {
            host.Children.Clear();
            if (list.Count == 0) { host.Children.Add(Empty("No additional properties.")); return; }
            foreach (var e in list)
            {
                var p = e;
                string label = JsonFields.S(p, "label");
                string address = JsonFields.S(p, "address");
                string access = JsonFields.S(p, "access_details");
                string city = JsonFields.S(p, "city"), st = JsonFields.S(p, "state"), zip = JsonFields.S(p, "zip");
                string cityLine = city + (st.Length > 0 ? ", " + st : "") + (zip.Length > 0 ? " " + zip : "");

                Control InfoRow(string caption, string value, string a11y, Action onEdit = null)
                {
                    var stack = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 6) };
                    stack.Children.Add(new TextBlock
                    {
                        Text = caption, FontSize = 10, FontWeight = FontWeight.Bold,
                        Foreground = BrushOf("#64748B")
                    });
                    var cell = new Grid { ColumnDefinitions = new ColumnDefinitions("*, Auto") };
                    cell.Children.Add(CellText(value));
                    if (onEdit != null)
                    {
                        var pencil = new Button
                        {
                            Width = 28, Height = 28,
                            Background = Brushes.Transparent,
                            BorderThickness = new Thickness(0),
                            Content = new TextBlock
                            {
                                Text = "✎", FontSize = 12, FontWeight = FontWeight.Bold,
                                Foreground = BrushOf("#94A3B8"),
                                HorizontalAlignment = HorizontalAlignment.Center
                            },
                            Cursor = new Cursor(StandardCursorType.Hand),
                            Padding = new Thickness(0)
                        };
                        pencil.Click += (_, _) => onEdit();
                        Grid.SetColumn(pencil, 1);
                        cell.Children.Add(pencil);
                    }
                    stack.Children.Add(cell);
                    stack.Children.Add(new Border
                    {
                        Height = 1, Background = BrushOf("#F1F5F9"),
                        Margin = new Thickness(0, 4, 0, 0)
                    });
                    return stack;
                }

                Control DescRow(string value)
                {
                    var stack = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 6) };
                    var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*, Auto") };
                    var editBtn = new Button
                    {
                        Background = BrushOf("#F1F5F9"),
                        BorderBrush = BrushOf("#E2E8F0"),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(8, 2),
                        Content = new TextBlock
                        {
                            Text = "Edit", FontSize = 10,
                            FontWeight = FontWeight.Bold,
                            Foreground = BrushOf("#475569")
                        }
                    };
                    editBtn.Click += (_, _) => OpenPropertyDialog(clientId, p, main, RenderProperties);
                    grid.Children.Add(new StackPanel
                    {
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "Name", FontSize = 10,
                                FontWeight = FontWeight.Bold,
                                Foreground = BrushOf("#64748B")
                            },
                            CellText(value)
                        }
                    });
                    Grid.SetColumn(editBtn, 1);
                    grid.Children.Add(editBtn);
                    stack.Children.Add(grid);
                    stack.Children.Add(new Border
                    {
                        Height = 1, Background = BrushOf("#F1F5F9"),
                        Margin = new Thickness(0, 4, 0, 0)
                    });
                    return stack;
                }

                var actionsCell = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 6,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var removeBtn = Solid("Remove", "#B91C1C");
                removeBtn.Click += (_, _) => ConfirmPropertyRemove(clientId, JsonFields.I(p, "id"), label, RenderProperties);
                actionsCell.Children.Add(removeBtn);

                var card = new StackPanel { Spacing = 0 };
                card.Children.Add(DescRow(label));
                card.Children.Add(InfoRow("Address", address, "Address",
                    () => OpenPropertyDialog(clientId, p, main, RenderProperties)));
                card.Children.Add(InfoRow("Access codes / lockbox", access, "Access codes"));
                card.Children.Add(InfoRow("City / State / Zip", cityLine, "City State Zip"));
                card.Children.Add(InfoRow("Actions", "", "Actions"));
                var last = (StackPanel)card.Children[card.Children.Count - 1];
                last.Children.Clear();
                last.Children.Add(actionsCell);
                host.Children.Add(card);
            }
        }
        RenderProperties(rows);
        return host;
    }

    // Confirm before removing a property: a centered card over the window.
    void ConfirmPropertyRemove(int clientId, int pid, string label, Action<List<System.Text.Json.JsonElement>> paint)
    {
        string prop = label.Length > 0 ? label : "this property";
        var card = PropCard();
        var cancel = PropBtn("Cancel", false);
        var yes = PropBtn("Remove", true);
        yes.Background = BrushOf("#B91C1C");
        cancel.Click += (_, _) => ClosePropDialog();
        // Removed through the desktop_api client_property action; the reply's list is repainted.
        yes.Click += async (_, _) =>
        {
            try
            {
                var r = await _api.Call("client_property", new Dictionary<string, object?> { ["op"] = "delete", ["client_id"] = clientId, ["property_id"] = pid });
                ClosePropDialog();
                paint(JsonFields.List(r, "properties"));
            }
            catch (Exception ex) { Toast(ex.Message, true); }
        };
        card.Child = new StackPanel
        {
            Spacing = 10, Width = 360,
            Children =
            {
                new TextBlock { Text = "Remove property", FontSize = 15, FontWeight = FontWeight.Black, Foreground = BrushOf("#0F172A") },
                new TextBlock { Text = "Remove " + prop + " from this customer?", FontSize = 13, Foreground = BrushOf("#1E293B"), TextWrapping = TextWrapping.Wrap },
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 6, Children = { cancel, yes } }
            }
        };
        ShowPropDialog(card);
    }

    // Editor for a customer's additional property: labelled fields, Cancel / Save.
    void OpenPropertyDialog(
        int clientId, System.Text.Json.JsonElement? existing,
        Func<(string, string, string, string, string)> main,
        Action<List<System.Text.Json.JsonElement>> paint)
    {
        Control Lab(string text, Control input)
        {
            var stack = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 6) };
            stack.Children.Add(new TextBlock { Text = text, FontSize = 10, FontWeight = FontWeight.ExtraBold,
                Foreground = BrushOf("#64748B") });
            stack.Children.Add(input);
            return stack;
        }
        var current = existing.GetValueOrDefault();
        bool editing = existing.HasValue && JsonFields.I(current, "id") > 0;
        var label = Box(editing ? JsonFields.S(current, "label") : "", "Cabin 2, Unit B, Lake house…");
        var address = Box(editing ? JsonFields.S(current, "address") : "", "Street address");
        var access = Box(editing ? JsonFields.S(current, "access_details") : "", "Gate, lockbox, door codes…");
        var city = Box(editing ? JsonFields.S(current, "city") : "", "City");
        var state = Box(editing ? JsonFields.S(current, "state") : "", "ST");
        state.MaxLength = 2;
        var zip = Box(editing ? JsonFields.S(current, "zip") : "", "Zip");
        var copyMain = new Button
        {
            Content = new TextBlock { Text = "Copy from main property", FontSize = 11,
                FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#5B21B6") },
            Background = BrushOf("#F5F3FF"), BorderBrush = BrushOf("#6D28D9"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 4), HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 8)
        };
        copyMain.Cursor = new Cursor(StandardCursorType.Hand);
        copyMain.Click += (_, _) =>
        {
            if (main == null) return;
            var m = main();
            address.Text = m.Item1; city.Text = m.Item2;
            state.Text = m.Item3; zip.Text = m.Item4; access.Text = m.Item5;
        };
        var cancel = PropBtn("Cancel", false);
        var save = PropBtn("Save", true);
        cancel.Click += (_, _) => ClosePropDialog();
        int pid = editing ? JsonFields.I(current, "id") : 0;
        // Saved through the desktop_api client_property action (as MainWindow.ClientRecordDialogs.cs does); its reply holds
        // the client's whole property list, which is repainted.
        save.Click += async (_, _) =>
        {
            try
            {
                var args = new Dictionary<string, object?>
                {
                    ["op"] = "save", ["client_id"] = clientId, ["label"] = label.Text ?? "", ["address"] = address.Text ?? "",
                    ["access_details"] = access.Text ?? "", ["city"] = city.Text ?? "", ["state"] = state.Text ?? "", ["zip"] = zip.Text ?? ""
                };
                if (editing) args["property_id"] = pid;
                var r = await _api.Call("client_property", args);
                ClosePropDialog();
                paint(JsonFields.List(r, "properties"));
            }
            catch (Exception ex) { Toast("The property could not be saved. " + ex.Message, true); }
        };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 8) };
        grid.Children.Add(new TextBlock { Text = editing ? "Edit property" : "Add a property", FontSize = 15, FontWeight = FontWeight.Black,
            Foreground = BrushOf("#0F172A"), VerticalAlignment = VerticalAlignment.Center });
        var x = new Button { Width = 28, Height = 28, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        x.Content = new TextBlock { Text = "×", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A"),
            HorizontalAlignment = HorizontalAlignment.Center }; x.Cursor = new Cursor(StandardCursorType.Hand);
        x.Click += (_, _) => ClosePropDialog(); Grid.SetColumn(x, 1); grid.Children.Add(x);
        var statute = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,72") };
        statute.Margin = new Thickness(0, 0, 0, 8);
        statute.Children.Add(city);
        Grid.SetColumn(state, 2); statute.Children.Add(state);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(8, 0, 0, 0) };
        actions.Children.Add(cancel); actions.Children.Add(save);
        var bottom = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        bottom.Children.Add(zip);
        Grid.SetColumn(actions, 1); bottom.Children.Add(actions);
        var card = PropCard();
        card.Child = new StackPanel
        {
            Spacing = 0, Width = 392,
            Children =
            {
                grid,
                copyMain,
                Lab("NAME / DESCRIPTOR", label),
                Lab("ADDRESS", address),
                Lab("ACCESS CODES / LOCKBOX", access),
                statute,
                bottom
            }
        };
        ShowPropDialog(card);
    }

    static Border PropCard()
    {
        var card = new Border
        {
            Width = 420,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.White,
            BorderBrush = BrushOf("#1E1B4B"),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14),
            BoxShadow = BoxShadows.Parse("0 18 48 0 #66000000")
        };
        return card;
    }

    static Button PropBtn(string text, bool fill) => new Button
    {
        Content = new TextBlock { Text = text, FontSize = 12, FontWeight = fill ? FontWeight.ExtraBold : FontWeight.Bold,
            Foreground = fill ? Brushes.White : BrushOf("#111827") },
        Background = fill ? BrushOf("#6D28D9") : Brushes.White,
        BorderBrush = fill ? Brushes.Transparent : BrushOf("#CBD5E1"),
        BorderThickness = new Thickness(fill ? 0 : 1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(12, 6),
        Cursor = new Cursor(StandardCursorType.Hand)
    };

    // A modal dialog over the whole window: a dim, clickable layer behind a
    // centered card. Clicking the layer closes it; clicks on the card itself
    // never reach the layer below.
    void ShowPropDialog(Control card)
    {
        if (_sheets == null) return;
        var dim = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(140, 15, 23, 42)),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        dim.PointerPressed += (_, e) => { ClosePropDialog(); e.Handled = true; };
        card.PointerPressed += (_, e) => e.Handled = true;
        var layer = new Grid();
        layer.Children.Add(dim);
        layer.Children.Add(card);
        _sheets.Children.Clear();
        _sheets.Children.Add(layer);
        _sheets.IsVisible = true;
        _sheets.IsHitTestVisible = true;
    }

    void ClosePropDialog()
    {
        if (_sheets == null) return;
        _sheets.Children.Clear();
        _sheets.IsHitTestVisible = false;
    }

    Control PhonePane(int clientId, List<System.Text.Json.JsonElement> rows, string main)
    {
        var root = new StackPanel { Spacing = 6 };
        if (main.Length > 0)
            root.Children.Add(new TextBlock { Text = "Main  ·  " + main, FontWeight = FontWeight.Bold,
                Foreground = BrushOf("#111827") });
        if (rows.Count == 0) root.Children.Add(Empty("No extra phones."));
        foreach (var row in rows)
        {
            var e = row;
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // An extra number's type is phone_type, as Add phone below sends it.
            line.Children.Add(new TextBlock { Text = JsonFields.S(e, "phone") + (JsonFields.S(e, "phone_type").Length > 0 ? "  ·  " + JsonFields.S(e, "phone_type") : ""),
                FontSize = 12, Foreground = BrushOf("#111827"), VerticalAlignment = VerticalAlignment.Center });
            var rm = Solid("Remove", "#B91C1C");
            // Phones change through the desktop_api client_phone action; the client card then
            // reopens on the new list, as MainWindow.ClientRecordDialogs.cs's phone dialog does.
            rm.Click += async (_, _) => await Guard(async () =>
            {
                int pid = JsonFields.I(e, "id");
                await _api.Call("client_phone", new Dictionary<string, object?> { ["op"] = "delete", ["client_id"] = clientId, ["phone_id"] = pid });
                await OpenClientEditor(clientId, "");
            });
            line.Children.Add(rm);
            root.Children.Add(line);
        }
        var phone = Box("", "Phone");
        var type = Choice(PhoneTypes, "Mobile");
        var add = Solid("Add phone", "#6D28D9");
        add.Click += async (_, _) => await Guard(async () =>
        {
            await _api.Call("client_phone", new Dictionary<string, object?> { ["op"] = "save", ["client_id"] = clientId,
                ["phone"] = phone.Text ?? "", ["phone_type"] = type.SelectedItem?.ToString() ?? "" });
            await OpenClientEditor(clientId, "");
        });
        root.Children.Add(Label("Add phone"));
        root.Children.Add(phone);
        root.Children.Add(type);
        root.Children.Add(add);
        return root;
    }

    Control ReviewPane(System.Text.Json.JsonElement client, List<System.Text.Json.JsonElement> links)
    {
        var root = new StackPanel { Spacing = 6 };
        root.Children.Add(new TextBlock { Text = "Share a review link with " + JsonFields.S(client, "name") + ".",
            FontSize = 12, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap });
        if (links.Count == 0) root.Children.Add(Empty("No review links are configured in settings."));
        foreach (var row in links)
        {
            string url = JsonFields.S(row, "url");
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            line.Children.Add(new TextBlock { Text = JsonFields.S(row, "name"), FontWeight = FontWeight.Bold, FontSize = 12,
                Foreground = BrushOf("#111827"), VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 90 });
            if (url.Length == 0)
                line.Children.Add(new TextBlock { Text = "No URL yet", FontSize = 12,
                    Foreground = BrushOf("#B45309"), VerticalAlignment = VerticalAlignment.Center });
            else
            {
                var open = WhiteBtn("Open");
                string snap = url;
                open.Click += (_, _) => OpenBrowser(snap);
                var copy = WhiteBtn("Copy");
                copy.Click += async (_, _) =>
                {
                    var clip = TopLevel.GetTopLevel(this)?.Clipboard;
                    if (clip != null) { await clip.SetTextAsync(snap); Toast("Link copied."); }
                };
                var email = Solid("Email request", "#6D28D9");
                // The request goes out through the mail composer, worded as the review request
                // sheets word it (MainWindow.DeskToolHandlers.cs).
                email.Click += (_, _) => OpenCompose(JsonFields.S(client, "email"), "A quick favor?",
                    "Hi " + JsonFields.S(client, "name") + ",\n\nIf you have a minute, a public review helps other families find us:\n\n" + snap + "\n\nThank you,\n" + _companyName + "\n", 0);
                line.Children.Add(open);
                line.Children.Add(copy);
                line.Children.Add(email);
            }
            root.Children.Add(line);
        }
        return root;
    }
}
