/*
 * Backs two MainWindow dialogs. The first is a payment form whose visible inputs follow the chosen
 * method and which sends an "invoice_pay" call. The second is a visit list where row checkboxes
 * fill a shared set of picked ids, and bulk action buttons act on those ids. Method buttons reach
 * SelectMethod through PaymentMethodButtonHandler; it restyles the buttons, then UpdateFields
 * refreshes visibility and change. Each visit row adds or removes its id in
 * RecurScheduleState.picked, and ActionButtonBinder passes the non-empty picked ids to the cancel,
 * edit or delete action. Cancel and delete ask for confirmation, call "appt_recur" with op "bulk",
 * show a toast and reload the client's visits.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Media.Imaging;

namespace WelriNex;

public partial class MainWindow : Window
{
    // Invoice payment form: method buttons, amount, cash tendered, check number and notes.
    private sealed class PaymentDialog
    {
        public TextBox amount;

        public TextBox tendered;

        /// <summary>
        /// Compared exactly, case included, against "Cash", "Check", "Other", "Credit" and "ACH";
        /// any other value hides all three optional inputs.
        /// </summary>
        public string method;

        public TextBox check;

        public TextBox note;

        public TextBlock change;

        public StackPanel methods;

        public MainWindow OwnerWindow;

        /// <summary>
        /// Invoice id sent as "id" in the invoice_pay call.
        /// </summary>
        public int id;

        /// <summary>
        /// When null at the first click it is set to PayAsync, so later clicks reuse the same
        /// delegate; a preset value runs instead of PayAsync.
        /// </summary>
        public Func<Task> PayAction;

        /// <summary>
        /// Recomputes visibility and change from the current method and text. An unparseable amount
        /// or tendered counts as 0. Example: amount "42.50" and tendered "50" give 7.50; tendered
        /// "40" gives 0, because Math.Max clamps it.
        /// </summary>
        internal void UpdateFields()
        {
            double.TryParse(amount.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var a);
            double.TryParse(tendered.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var b);
            tendered.IsVisible = method == "Cash";
            check.IsVisible = method == "Check";
            note.IsVisible = method is "Other" or "Credit" or "ACH";
            // Non-cash methods clear the change line rather than hiding it.
            change.Text = method == "Cash" ? "Change due " + MainWindow.Money(Math.Max(0d, b - a)) : "";
        }

        internal void SelectMethod(string name)
        {
            method = name;
            foreach (var i in methods.Children)
            {
                if (i is Button b)
                {
                    // Buttons are matched by their Content text, so a label must equal the method
                    // name exactly; non-Button children are left as they are.
                    var on = b.Content as string == name;
                    b.Background = on ? MainWindow.BrushOf("#4C1D95") : Brushes.White;
                    b.Foreground = on ? Brushes.White : MainWindow.BrushOf("#111827");
                }
            }
            UpdateFields();
        }

        internal void OnAmountChanged(object a, TextChangedEventArgs b)
        {
            UpdateFields();
        }

        internal void OnTenderedChanged(object a, TextChangedEventArgs b)
        {
            UpdateFields();
        }

        internal async void OnPayClick(object a, RoutedEventArgs b)
        {
            await OwnerWindow.Guard(PayAction ??= PayAsync);
        }

        internal async Task PayAsync()
        {
            // Text that fails to parse is sent as 0. Tendered, check number and notes are sent
            // whatever the method, even when their boxes are hidden.
            double.TryParse(amount.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var paid);
            double.TryParse(tendered.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var given);
            var res = await OwnerWindow._api.Call("invoice_pay", new Dictionary<string, object?>
            {
                { "id", id },
                { "method", method },
                { "amount", paid },
                { "tendered", given },
                { "check_number", check.Text ?? "" },
                { "notes", note.Text ?? "" }
            });
            // The invoice view is repainted from the server's reply before the toast appears.
            OwnerWindow.PaintInvoice(res, false);
            OwnerWindow.Toast("Payment recorded.");
        }
    }

    /// <summary>
    /// One instance per method button; it holds the name that the click passes to SelectMethod.
    /// </summary>
    private sealed class PaymentMethodButtonHandler
    {
        public string MethodName;

        public PaymentDialog Owner;

        internal void OnClick(object a, RoutedEventArgs b)
        {
            Owner.SelectMethod(MethodName);
        }
    }

    // Multi-select list of a client's visits with a Select all box and a row of
    // bulk actions applied to the checked visits.
    private sealed class RecurScheduleState
    {
        public MainWindow OwnerWindow;

        public Avalonia.Controls.CheckBox all;

        public List<Avalonia.Controls.CheckBox> boxes;

        /// <summary>
        /// Ids of checked rows, kept by RecurVisitRowState.OnToggled. As a set, it never holds the
        /// same id twice.
        /// </summary>
        public HashSet<string> picked;

        public Avalonia.Controls.TextBlock note;

        public Avalonia.Controls.WrapPanel tools;

        public string clientId;

        public string name;

        public async void OnOpenRecurDeskClick(object a, RoutedEventArgs b)
        {
            await this.OwnerWindow.OpenRecurDesk();
        }

        /// <summary>
        /// A null (indeterminate) Select all state counts as unchecked and clears every box. This
        /// handler sets only the boxes and does not change picked itself.
        /// </summary>
        public void OnSelectAllChanged(object a, RoutedEventArgs b)
        {
            var v = this.all.IsChecked.GetValueOrDefault();
            foreach (var box in this.boxes)
            {
                box.IsChecked = v;
            }
        }

        /// <summary>
        /// Adds a styled button to the tools row and binds it to act through a new
        /// ActionButtonBinder. A "#FFFFFF" background gets a light-red border; any other background
        /// uses its own colour as the border.
        /// </summary>
        internal Button MakeActionButton(string label, string bg, string fg, Func<List<string>, Task> act)
        {
            var binder = new ActionButtonBinder { Owner = this, act = act };
            var b = new Button
            {
                Classes = { "flat" },
                Content = label,
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(12, 8),
                FontWeight = FontWeight.Bold,
                Background = MainWindow.BrushOf(bg),
                Foreground = MainWindow.BrushOf(fg),
                BorderBrush = MainWindow.BrushOf(bg == "#FFFFFF" ? "#FECACA" : bg),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(10),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            binder.Button = b;
            binder.Button.Click += binder.RunAction;
            this.tools.Children.Add(binder.Button);
            return binder.Button;
        }

        public async Task CancelVisitsAsync(List<string> ids)
        {
            // The title follows the count: 1 gives "Cancel 1 visit?", 3 gives "Cancel 3 visits?".
            // Any result other than "yes", including dismissal, stops here with no call.
            var choice = await this.OwnerWindow.AskChoice("Cancel " + ids.Count + (ids.Count == 1 ? " visit?" : " visits?"), "Checked visits stay on the calendar and are marked Cancelled.", ("no", "Keep them", "#64748B"), ("yes", "Cancel selected", "#DC2626"));
            if (choice != "yes")
            {
                return;
            }
            var res = await this.OwnerWindow._api.Call("appt_recur", new Dictionary<string, object?>
            {
                {
                    "op", "bulk"},
                {
                    "action", "cancel"},
                {
                    "ids", ids},
                {
                    "client_id", this.clientId}
            });
            this.OwnerWindow.Toast(MainWindow.BulkLine(res, "Cancelled"));
            // Reopens the client's list so statuses reflect the server after the bulk call.
            await this.OwnerWindow.OpenRecurClient(this.clientId);
        }

        public async Task EditVisitsAsync(List<string> ids)
        {
            // Hands the ids to the edit view with no confirmation. The await below only completes
            // the Task the binder expects.
            this.OwnerWindow.OpenRecurEdit(ids, this.clientId, this.name);
            await Task.CompletedTask;
        }

        public async Task DeleteVisitsAsync(List<string> ids)
        {
            var choice = await this.OwnerWindow.AskChoice("Delete " + ids.Count + (ids.Count == 1 ? " visit?" : " visits?"), "Checked visits are removed from the calendar. This does not cancel them, it deletes them.", ("no", "Keep them", "#64748B"), ("yes", "Delete selected", "#BE123C"));
            if (choice != "yes")
            {
                return;
            }
            var res = await this.OwnerWindow._api.Call("appt_recur", new Dictionary<string, object?>
            {
                {
                    "op", "bulk"},
                {
                    "action", "delete"},
                {
                    "ids", ids},
                {
                    "client_id", this.clientId}
            });
            this.OwnerWindow.Toast(MainWindow.BulkLine(res, "Deleted"));
            await this.OwnerWindow.OpenRecurClient(this.clientId);
        }
    }

    // Runs one bulk action on the checked visits, disabling its button meanwhile.
    private sealed class ActionButtonBinder
    {
        public Button Button;

        public Func<List<string>, Task> act;

        public RecurScheduleState Owner;

        internal async void RunAction(object a, RoutedEventArgs c)
        {
            // Empty ids are dropped: picked {"", "a7"} yields ["a7"]. If none remain, only the
            // hint is shown.
            var ids = Owner.picked.Where(id => id.Length > 0).ToList();
            if (ids.Count == 0)
            {
                Owner.note.Text = "Select at least one visit.";
                Owner.note.IsVisible = true;
                return;
            }
            Owner.note.IsVisible = false;
            // The button stays disabled while act runs, so another click on it cannot start a
            // second run. The finally block re-enables it even when act throws.
            Button.IsEnabled = false;
            try
            {
                await act(ids);
            }
            finally
            {
                Button.IsEnabled = true;
            }
        }
    }

    private sealed class RecurVisitRowState
    {
        public CheckBox box;

        public string id;

        public RecurScheduleState Owner;

        internal void OnToggled(object a, RoutedEventArgs b)
        {
            // A null checked state counts as unchecked and removes the id.
            if (box.IsChecked.GetValueOrDefault())
            {
                Owner.picked.Add(id);
                return;
            }
            Owner.picked.Remove(id);
        }
    }
}
