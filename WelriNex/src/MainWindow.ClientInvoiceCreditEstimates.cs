/*
 * Builds the event handlers for a customer's invoice rows, credit dialog and estimate list, using
 * small closure classes that carry the window and the ids each Avalonia handler needs. Each async
 * handler hands its work to owner.Guard as a Func<Task>. Invoice and estimate clicks set fields on
 * the window and then render the invoice or estimate desk. Marking an invoice paid or saving a
 * credit calls the API, shows a toast, closes the popup and reopens the client editor. The
 * estimate list asks the API for the client's estimates and adds one clickable button per row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow : Window
{
    // The customer whose invoice rows are built, shared by every row.
    private sealed class ClientInvoicesScope
    {
        /// <summary>
        /// The window whose API, popup and render methods every row handler calls.
        /// </summary>
        public MainWindow Owner;
        public int clientId;
    }

    private sealed partial class CellRowBuilder
    {
        /// <summary>
        /// Shared scope with the window and customer id, set before any row handler can fire.
        /// </summary>
        public ClientInvoicesScope HeaderBuilder;
        // The invoice this row opens.
        public int openId;

        /// <summary>
        /// Opens this row's invoice when the row itself is pressed.
        /// </summary>
        internal async void HandleInvoiceBackPressed(object sender, PointerPressedEventArgs e)
        {
            // When the pressed element is a Button, the handler returns without marking the event
            // handled, so the row does not open the invoice.
            if (e.Source is Button)
            {
                return;
            }
            // The press is marked handled before any window state changes.
            e.Handled = true;
            MainWindow owner = HeaderBuilder.Owner;
            // The back target is armed with this client id before the billing fields are changed.
            owner.ArmInvoiceBack("client", HeaderBuilder.clientId, "Invoices");
            // The invoice id is set and the appointment and pay flag are cleared, all before
            // RenderInvoiceDesk runs.
            owner._billInvoice = openId;
            owner._billAppt = 0;
            owner._billPay = false;
            owner.ClosePop();
            await owner.Guard(new Func<Task>(owner.RenderInvoiceDesk));
        }
    }

    private sealed class MarkPaidClosure
    {
        public int invId;
        public CellRowBuilder Parent;
        public Func<Task> RenderDelegate;

        /// <summary>
        /// The delegate is created on the first click and reused on later clicks.
        /// </summary>
        internal async void OnMarkPaidClicked(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (RenderDelegate == null)
            {
                RenderDelegate = new Func<Task>(MarkPaidAsync);
            }
            await Parent.HeaderBuilder.Owner.Guard(RenderDelegate);
        }

        /// <summary>
        /// If the API call throws, the toast, popup close and editor reopen are all skipped.
        /// </summary>
        internal async Task MarkPaidAsync()
        {
            MainWindow owner = Parent.HeaderBuilder.Owner;
            await owner._api.Call("client_invoice_paid", new Dictionary<string, object>
            {
                { "id", Parent.HeaderBuilder.clientId },
                { "invoice_id", invId }
            }, default);
            owner.Toast("Invoice marked paid.");
            owner.ClosePop();
            // The client editor is reopened for the same client, with an empty string as the
            // second argument.
            await owner.OpenClientEditor(Parent.HeaderBuilder.clientId, "");
        }
    }

    private sealed class CreditDialogClosure
    {
        public MainWindow Owner;
        public TextBox amount;
        public int clientId;
        public TextBox note;
        public StackPanel cards;
        public Func<Task> SaveDelegate;

        internal async void OnCreditClicked(object sender, RoutedEventArgs e)
        {
            if (SaveDelegate == null)
            {
                SaveDelegate = new Func<Task>(SaveCreditAsync);
            }
            await Owner.Guard(SaveDelegate);
        }

        /// <summary>
        /// Parses the typed amount, sends it with the note to the server and then refreshes the
        /// client editor.
        /// </summary>
        internal async Task SaveCreditAsync()
        {
            double value;
            // The amount is parsed as invariant first, then in the current culture.
            // The invariant parse accepts currency symbols but not group separators, so a comma
            // is left to the current culture. Text that fails both parses throws here, before any
            // call goes to the server.
            if (!double.TryParse(amount.Text, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value) && !double.TryParse(amount.Text, out value))
            {
                throw new InvalidOperationException("Enter a credit amount.");
            }
            await Owner._api.Call("client_credit", new Dictionary<string, object>
            {
                { "id", clientId },
                { "amount", value },
                { "note", note.Text ?? "" }
            }, default);
            Owner.Toast("Credit saved.");
            Owner.ClosePop();
            await Owner.OpenClientEditor(clientId, "");
        }

        /// <summary>
        /// Adds a fixed-width label and value card to the cards panel, so cards must be set first.
        /// The ink text is the brush colour for the value line.
        /// </summary>
        internal void AddCard(string label, string value, string ink)
        {
            Border card = new Border
            {
                Width = 180.0,
                Padding = new Thickness(12.0, 8.0),
                Background = Brushes.White,
                BorderBrush = MainWindow.BrushOf("#DDD6FE"),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(12.0)
            };
            StackPanel content = new StackPanel();
            content.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 10.0,
                FontWeight = FontWeight.Black,
                Foreground = MainWindow.BrushOf("#64748B")
            });
            content.Children.Add(new TextBlock
            {
                Text = value,
                FontSize = 18.0,
                FontWeight = FontWeight.Black,
                Foreground = MainWindow.BrushOf(ink)
            });
            card.Child = content;
            cards.Children.Add(card);
        }
    }

    private sealed class EstimateListClosure
    {
        public Window win;
        public MainWindow Owner;
        public JsonElement snap;
        public int id;
        public StackPanel list;
        public Func<Task> OpenDelegate;

        /// <summary>
        /// The list window is closed before the estimate for snap is opened.
        /// </summary>
        internal async void OnBackClicked(object sender, RoutedEventArgs e)
        {
            win.Close();
            if (OpenDelegate == null)
            {
                OpenDelegate = new Func<Task>(OpenEstimate);
            }
            await Owner.Guard(OpenDelegate);
        }

        internal Task OpenEstimate()
        {
            return Owner.OpenEstimateForClient(snap);
        }

        internal void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            win.Close();
        }

        /// <summary>
        /// Fills the list panel with the customer's estimates, an empty notice or an error message.
        /// </summary>
        internal async Task LoadEstimatesAsync()
        {
            JsonElement result;
            try
            {
                // The client id goes out as an invariant-culture string, so the request format
                // does not depend on the user's locale.
                result = await Owner._api.Call("estimate", new Dictionary<string, object>
                {
                    { "op", "list" },
                    { "client_id", id.ToString(CultureInfo.InvariantCulture) }
                }, default);
            }
            catch (Exception ex)
            {
                // On failure the exception message replaces the list contents and no rows are
                // built.
                list.Children.Clear();
                list.Children.Add(new TextBlock
                {
                    Text = ex.Message,
                    Foreground = MainWindow.BrushOf("#BE123C"),
                    TextWrapping = TextWrapping.Wrap
                });
                return;
            }
            List<JsonElement> rows = JsonFields.List(result, "rows");
            // The old contents are cleared only after the call returns, so they stay visible while
            // the request is in flight.
            list.Children.Clear();
            if (rows.Count == 0)
            {
                list.Children.Add(new TextBlock
                {
                    Text = "No estimates yet for this customer.",
                    Foreground = MainWindow.BrushOf("#94A3B8"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0.0, 18.0),
                    TextWrapping = TextWrapping.Wrap
                });
                return;
            }
            foreach (JsonElement row in rows)
            {
                // Each row is cloned so that the element stays usable after the result it came
                // from, for the button's click handler.
                EstimateRowClosure item = new EstimateRowClosure
                {
                    Parent = this,
                    Estimate = row.Clone()
                };
                // Empty parts are dropped, and the total shows only above 0.009, so zero totals
                // leave no gap. For example, a "sent" estimate with total 0 gives "sent · <date> ·
                // Open / edit".
                IEnumerable<string> details = new string[]
                {
                    JsonFields.S(item.Estimate, "status"),
                    (JsonFields.D(item.Estimate, "total") > 0.009) ? MainWindow.Money0(JsonFields.D(item.Estimate, "total")) : "",
                    JsonFields.S(item.Estimate, "date")
                }.Where(s => s.Length > 0);
                Button button = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Background = MainWindow.BrushOf("#FAF8FF"),
                    BorderBrush = MainWindow.BrushOf("#E9D5FF"),
                    BorderThickness = new Thickness(1.0),
                    CornerRadius = new CornerRadius(12.0),
                    Padding = new Thickness(12.0, 8.0)
                };
                StackPanel content = new StackPanel();
                // When the number field is empty the title falls back to the id, so id 42 reads
                // "Estimate #42".
                content.Children.Add(new TextBlock
                {
                    Text = (JsonFields.S(item.Estimate, "number").Length > 0) ? JsonFields.S(item.Estimate, "number") : ("Estimate #" + JsonFields.I(item.Estimate, "id").ToString()),
                    FontWeight = FontWeight.Black,
                    FontSize = 13.0,
                    Foreground = MainWindow.BrushOf("#0F172A")
                });
                content.Children.Add(new TextBlock
                {
                    Text = string.Join(" · ", details) + " · Open / edit",
                    FontSize = 11.0,
                    Foreground = MainWindow.BrushOf("#64748B")
                });
                button.Content = content;
                button.Cursor = new Cursor(StandardCursorType.Hand);
                // Each button gets its own row closure, so a click opens the row it was built for.
                button.Click += item.OnEstimateClicked;
                list.Children.Add(button);
            }
        }
    }

    private sealed class EstimateRowClosure
    {
        public JsonElement Estimate;
        public EstimateListClosure Parent;

        /// <summary>
        /// Opens the clicked estimate for editing and closes the list window first.
        /// </summary>
        internal async void OnEstimateClicked(object sender, RoutedEventArgs e)
        {
            MainWindow owner = Parent.Owner;
            Parent.win.Close();
            owner._estId = JsonFields.I(Estimate, "id");
            // The client and lead fields are cleared and editing is turned on before
            // RenderEstimateDesk runs, so only the estimate id is carried over.
            owner._estClient = 0;
            owner._estClientName = "";
            owner._estHasSeedClient = false;
            owner._estHasPendingLead = false;
            owner._estEditing = true;
            await owner.Guard(new Func<Task>(owner.RenderEstimateDesk));
        }
    }

    private sealed partial class ClientHoverState
    {
        public int seq;
        public MainWindow Owner;
        public JsonElement snap;
        public Control anchor;
    }
}
