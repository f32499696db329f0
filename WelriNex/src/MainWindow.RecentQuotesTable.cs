using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    // An estimate row's cell, as its row closure (EstimateTableRow, MainWindow.EmailMonitorPurge.cs) draws it.
    void AddCell(Grid line, string text, int col, bool bold = false) => new EstimateTableRow { line = line }.AddCell(text, col, bold);

    /// <summary>
    /// Builds a header row and then one bordered row per estimate. withDelete adds a × button
    /// beside Open.
    /// </summary>
    private Control EstimateTable(List<JsonElement> rows, bool withDelete)
    {
        var box = new StackPanel { Spacing = 0 };
        box.Children.Add(HeadRow());
        if (rows.Count == 0)
        {
            box.Children.Add(new TextBlock { Text = "No estimates yet.", Margin = new Thickness(12, 16),
                                             Foreground = BrushOf("#64748B") });
            return box;
        }
        foreach (var row in rows)
        {
            // Clone gives each row an element that does not depend on the parsed document, so the
            // Open and Delete handlers can still read it after that document is gone.
            var snap = row.Clone();
            // These column widths must match HeadRow so that cells line up under their headings.
            // Column 5 holds the buttons and has no heading.
            var line = new Grid { ColumnDefinitions = new ColumnDefinitions("140,2*,140,120,120,Auto"),
                                  Margin = new Thickness(0) };
            // If the number is empty, the row shows "#" followed by the id instead.
            AddCell(line, JsonFields.S(snap, "number").Length > 0 ? JsonFields.S(snap, "number") : "#" + JsonFields.I(snap, "id"),
                    0, true);
            var cust = JsonFields.S(snap, "name");
            // The lead fallback applies only when lead_id is positive; otherwise the customer cell
            // stays blank.
            if (cust.Length == 0 && JsonFields.I(snap, "lead_id") > 0) cust = "Lead #" + JsonFields.I(snap, "lead_id");
            AddCell(line, cust, 1);
            AddCell(line, JsonFields.S(snap, "date"), 2);
            AddCell(line, Money(JsonFields.D(snap, "total")), 3, true);
            AddCell(line, JsonFields.S(snap, "status"), 4);
            var act = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4,
                                       Margin = new Thickness(4, 4, 8, 4) };
            var open = EstBtn("Open", "#F0F9FF", "#0369A1", true);
            open.Click += (_, _) => _ = ShowEstimateEditor(snap, default, default, "");
            act.Children.Add(open);
            if (withDelete)
            {
                var del = new Button { Content = "×", Width = 28, Background = Brushes.Transparent,
                                       Foreground = BrushOf("#BE123C"), FontWeight = FontWeight.Bold,
                                       Cursor = new Cursor(StandardCursorType.Hand) };
                del.Click += (_, _) => _ = DeleteEstimate(snap);
                act.Children.Add(del);
            }
            Grid.SetColumn(act, 5);
            line.Children.Add(act);
            box.Children.Add(new Border { BorderBrush = BrushOf("#E2E8F0"),
                                          BorderThickness = new Thickness(0, 0, 0, 1), Child = line });
        }
        return box;
    }

    private static Grid HeadRow()
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("140,2*,140,120,120,Auto"),
                           Background = BrushOf("#F8FAFC") };
        string[] heads = { "NUMBER", "CUSTOMER", "DATE", "TOTAL", "STATUS" };
        for (int i = 0; i < heads.Length; i++)
        {
            var t = new TextBlock { Text = heads[i], FontSize = 11, FontWeight = FontWeight.Black,
                                    Foreground = BrushOf("#64748B"), Margin = new Thickness(10, 8) };
            Grid.SetColumn(t, i);
            g.Children.Add(t);
        }
        return g;
    }

    private void OpenRecentQuotes()
    {
        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(new TextBlock { Text = "Loading…", Foreground = BrushOf("#64748B") });
        var win = new Window { Title = "Recent quotes", Width = 560, Height = 520,
                               WindowStartupLocation = WindowStartupLocation.CenterOwner,
                               Background = Brushes.White };
        var close = EstBtn("Close", "#FFFFFF", "#0F172A", true);
        close.Click += (_, _) => win.Close();
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                              Margin = new Thickness(12, 10) };
        head.Children.Add(new TextBlock { Text = "Recent quotes    last 60 days", FontWeight = FontWeight.Black,
                                          FontSize = 15, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(close, 1);
        head.Children.Add(close);
        var scroll = new ScrollViewer { Content = body, Margin = new Thickness(10, 0, 10, 10) };
        var dock = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        dock.Children.Add(head);
        dock.Children.Add(scroll);
        win.Content = new Border { BorderBrush = BrushOf("#0F172A"), BorderThickness = new Thickness(2),
                                   Child = dock };
        // The list is asked for only once the window has opened, so "Loading…" stays visible
        // until a result arrives; the quotes come from the estimate list on desktop_api.
        win.Opened += async (_, _) => await LoadEstimates(win, body);
        Pop(win);
    }
}
