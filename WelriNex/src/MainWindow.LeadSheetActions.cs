/*
 * Holds small context objects that carry a window's form controls and lead or invoice data into
 * click and selection handlers. Each action sends a named request through Owner._api and waits for
 * it to finish. It then refreshes the UI: closing the popup, re-showing the sales screen, showing
 * a toast or queuing collections. Button clicks run their action through Owner.Guard instead of
 * calling it directly.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class LeadArchiveScope
    {
        internal async Task ArchiveLeadAsync()
        {
            // The archive request is awaited before the sales screen is re-shown, so the refreshed
            // list is built after the server call completes.
            await Owner._api.Call("lead_archive", new() { ["id"] = id });
            await Owner.ShowScreen("sales");
        }
    }

    private sealed class ActionButtonContext
    {
        public Func<Task> go;
        public LeadArchiveScope Scope;

        /// <summary>
        /// An async void is needed to fit the event handler signature, so the guarded task is
        /// awaited here rather than returned.
        /// </summary>
        internal async void OnGuardedClickAsync(object sender, RoutedEventArgs e)
        {
            // Marking the routed event handled stops it from bubbling to parent controls that
            // might also react to the click.
            e.Handled = true;
            await Scope.Owner.Guard(go);
        }
    }

    private sealed class CollectionEmailContext
    {
        public MainWindow Owner;
        public int id;
        public TextBox to;
        public TextBox subject;
        public TextBox body;
        public ComboBox pick;
        public JsonElement meta;

        internal void OnTemplateSelected(object sender, SelectionChangedEventArgs e)
        {
            ApplyTemplate();
        }

        internal async Task SendEmailAsync()
        {
            // Null textbox contents are sent as empty strings, and the template is sent as empty
            // when no string item is selected.
            await Owner._api.Call("collections", new()
            {
                ["op"] = "send", ["invoice_id"] = id,
                ["to"] = to.Text ?? "", ["subject"] = subject.Text ?? "", ["body"] = body.Text ?? "",
                ["template"] = pick.SelectedItem as string ?? ""});
            Owner.ClosePop();
            Owner.Toast("Collection email sent.");
            // Collections are queued only after the send request returns.
            Owner.QueueCollections();
        }

        internal void ApplyTemplate()
        {
            var key = pick.SelectedItem as string ?? "";
            // Returns early and leaves the subject and body untouched if nothing is selected, if
            // meta has no "templates" object, or if the selected key is not in it.
            if (key.Length == 0 || !meta.TryGetProperty("templates", out var tpls) || !tpls.TryGetProperty(key, out var tpl)) return;
            subject.Text = JsonFields.S(tpl, "subject");
            body.Text = JsonFields.S(tpl, "body");
        }
    }

    private sealed class EstimateContext
    {
        public MainWindow Owner;
        public TextBox value;
        public int id;
        public TextBox first;
        public TextBox last;
        public TextBox phone;
        public TextBox email;
        public TextBox source;
        public TextBox address;
        public TextBox city;
        public TextBox notes;
        public ComboBox stage;
        public JsonElement full;

        internal Button CreateActionButton(string text, string bg, Func<Task> go)
        {
            // The right and bottom margins space out buttons that sit next to each other.
            var b = new Button
            {
                Content = text,
                Background = BrushOf(bg),
                Foreground = Brushes.White,
                FontWeight = FontWeight.Bold,
                BorderBrush = BrushOf("#0F172A"),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6),
                Margin = new Thickness(0, 0, 6, 6),
            };
            b.Click += async (_, _) => await Owner.Guard(go);
            return b;
        }

        internal async Task SaveLeadAsync()
        {
            // The parse result is ignored, so blank or non-numeric input saves an estimated value
            // of 0. With invariant culture and NumberStyles.Any, "1,250.50" parses to 1250.5.
            double.TryParse(value.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var amount);
            // If the stage combo has no string selection, the lead's current stage from full is
            // resent.
            await Owner._api.Call("lead_update", new()
            {
                ["id"] = id,
                ["first_name"] = first.Text ?? "", ["last_name"] = last.Text ?? "",
                ["phone"] = phone.Text ?? "", ["email"] = email.Text ?? "",
                ["lead_source"] = source.Text ?? "", ["estimated_value"] = amount,
                ["address"] = address.Text ?? "", ["city"] = city.Text ?? "",
                ["sales_notes"] = notes.Text ?? "",
                ["stage"] = stage.SelectedItem as string ?? JsonFields.S(full, "stage"),
            });
            Owner.ClosePop();
            await Owner.ShowScreen("sales");
            Owner.Toast("Lead saved.");
        }

        internal async Task SendQuoteAsync()
        {
            // A null first name gives the greeting "Hi ,".
            Owner.OpenCompose(email.Text ?? "", "Your housekeeping quote", "Hi " + first.Text + ",\n\n", 0);
            await Task.CompletedTask;
        }

        internal async Task CallLeadAsync()
        {
            try
            {
                // Keeps only digits, so "(555) 123-4567" dials "5551234567".
                var digits = new string((phone.Text ?? "").Where(char.IsDigit).ToArray());
                OpenBrowser("tel:" + digits);
            }
            catch { }
            await Task.CompletedTask;
        }

        /// <summary>
        /// The meeting and reminder entry points take the same path into BeginSchedule and differ
        /// only in the flag.
        /// </summary>
        internal Task ScheduleMeeting() => Owner.BeginSchedule(full, false);

        internal Task ScheduleReminder() => Owner.BeginSchedule(full, true);

        /// <summary>Convert a lead from the pipeline detail modal.</summary>
        internal async Task ConvertLeadAsync()
        {
            // Conversion is always sent as won.
            await Owner._api.Call("lead_convert", new() { ["id"] = id, ["won"] = true });
            Owner.ClosePop();
            await Owner.ShowScreen("sales");
            Owner.Toast("Lead converted.");
        }

        internal Task PrintLeadAsync() => Owner.PrintLead(full);

        /// <summary>Archive a lead from the detail modal.</summary>
        internal async Task ArchiveLeadAsync()
        {
            // Unlike the other archive path, this one closes the popup before refreshing the sales
            // screen.
            await Owner._api.Call("lead_archive", new() { ["id"] = id });
            Owner.ClosePop();
            await Owner.ShowScreen("sales");
        }
    }

    private sealed partial class BookingOpener
    {
        public MainWindow Owner;
        public JsonElement full;
        public bool assess;
        public int id;
        public Func<Task> CachedAction;

        internal async void OnCachedActionClicked(object sender, RoutedEventArgs e)
        {
            // On the first click, ??= stores OpenBookedAsync if no action was cached, and later
            // clicks reuse that same delegate.
            await Owner.Guard(CachedAction ??= OpenBookedAsync);
        }
    }
}
