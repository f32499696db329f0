using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class RecurEditor
    {
        internal void BuildPicker(RecurLine line)
        {
            // An unreadable date opens the calendar on today.
            if (!DateTime.TryParse(line.Date.Text, out var pickedDate)) pickedDate = DateTime.Today;
            var startMin = line.StartMin;
            var endMin = line.EndMin;
            var provName = line.ProvName.Length > 0 ? line.ProvName : "Unassigned";
            var provId = line.ProvId ?? "";

            var err = new TextBlock { Foreground = BrushOf("#B91C1C"), FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap, IsVisible = false, FontSize = 13 };
            var people = new List<(string id, string name)>();
            // Builds the provider list from team, skipping entries with an empty id and any
            // repeated id (compared ignoring case), so the first entry per id wins.
            foreach (var person in team) if (person.Item2.Length > 0 && !people.Any(p => p.id.Equals(person.Item1, StringComparison.OrdinalIgnoreCase))) people.Add(person);

            var provHost = new StackPanel { Spacing = 4 };
            // The provider chips, the picked date and times, and Save are PickerScope's (MainWindow.RecurLineAndPicker.cs):
            // Save moves the visit through appt_recur op=move (MoveRecurLine) and lists the series
            // again.
            var scope = new PickerScope { provHost = provHost, people = people.Select(p => (p.id, p.name)).ToList(), provName = provName,
                provId = provId, pickedDate = pickedDate, startMin = startMin, endMin = endMin, err = err, line = line, Editor = this };
            scope.RebuildProviders();

            var pickerBody = new StackPanel { Spacing = 4 };
            pickerBody.Children.Add(Owner.MonthGrid(pickedDate, scope.SetPickedDate));
            pickerBody.Children.Add(BuildStepper("Start", scope.GetStartMinutes, scope.SetStartMinutes));
            pickerBody.Children.Add(BuildStepper("End", scope.GetEndMinutes, scope.SetEndMinutes));
            pickerBody.Children.Add(provHost);
            pickerBody.Children.Add(err);

            var cancelBtn = new Button { Classes = { "quiet" }, Content = new TextBlock { Text = "Cancel", Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeight.ExtraBold, HorizontalAlignment = HorizontalAlignment.Center }, Background = BrushOf("#64748B"), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(12), MinHeight = 48, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
            var saveBtn = new Button { Classes = { "quiet" }, Content = new TextBlock { Text = "Save", Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeight.ExtraBold, HorizontalAlignment = HorizontalAlignment.Center }, Background = BrushOf("#7C3AED"), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(12), MinHeight = 48, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
            cancelBtn.Click += (_, _) => ClearPicker();
            scope.saveWhen = saveBtn;
            saveBtn.Click += scope.OnSaveClicked;

            var body = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*"), Margin = new Thickness(0, 8, 0, 0) };
            body.Children.Add(cancelBtn);
            // Column 1 is the 10-pixel gap; Cancel stays in column 0.
            Grid.SetColumn(saveBtn, 2);
            body.Children.Add(saveBtn);

            var sheet = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(22), Margin = new Thickness(10, 16), Padding = new Thickness(12, 12, 12, 10), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Child = new DockPanel { LastChildFill = true } };
            var contentPanel = (DockPanel)sheet.Child;
            var headerPanel = new StackPanel { Spacing = 2, Margin = new Thickness(4, 0, 4, 8) };
            headerPanel.Children.Add(new TextBlock { Text = "New date and time", FontSize = 18, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#0F172A") });
            headerPanel.Children.Add(new TextBlock { Text = (line.Service.Length > 0 ? line.Service + "  ·  " : "") + ShortDay(line.Date.Text ?? ""), FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
            DockPanel.SetDock(headerPanel, Dock.Top);
            DockPanel.SetDock(body, Dock.Bottom);
            contentPanel.Children.Add(headerPanel);
            contentPanel.Children.Add(body);
            // Added last, so LastChildFill gives the scroller the space between header and
            // buttons.
            contentPanel.Children.Add(new ScrollViewer { Content = pickerBody, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
            // the backdrop button goes in before the sheet, so the sheet always stacks on top of it
            var backdropBtn = new Button { Classes = { "quiet" }, Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, FocusAdorner = null };
            backdropBtn.Click += (_, _) => ClearPicker();
            // Removes any earlier sheet, so only one picker shows at a time.
            picker.Children.Clear();
            picker.Children.Add(backdropBtn);
            picker.Children.Add(sheet);
            picker.IsVisible = true; picker.IsHitTestVisible = true;
        }

        internal void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            ClearPicker();
        }

        internal void OnBackdropClicked(object sender, RoutedEventArgs e)
        {
            ClearPicker();
        }
    }
}
