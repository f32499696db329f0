/*
 * Wires up the invoice and quality-rating actions: printing an exported PDF, unapplying a payment
 * after a confirmation card, issuing a credit, filtering and summarizing ratings, and acting on a
 * single rating. Small nested classes hold the state each button needs, such as ids, text boxes
 * and the owner window, and expose the methods attached to Click events. Server calls are wrapped
 * in a cached Func<Task> passed to Owner.Guard. When a call returns, the handler closes the popup,
 * shows a toast and repaints from the response. The quality filter state lives on the owner in
 * _qScore, _qFrom and _qTo, and both filter handlers write it and then call PaintQuality.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class ExportPicker
    {
        internal void OnPrint(object a, RoutedEventArgs b)
        {
            // Windows hands a PDF to the PDF app's own print flow, so a chosen printer gets the job
            // through the "printto" verb against that exact printer.
            string choice = (pick.SelectedItem as string) ?? "";
            // Topmost is cleared before any process is launched, and nothing in this method sets
            // it back.
            Context.Owner.Topmost = false;
            try
            {
                // An empty or missing selection uses the plain "print" verb, which leaves the
                // choice of printer to the shell's default handling.
                if (choice.Length == 0)
                {
                    var p = new ProcessStartInfo(path) { UseShellExecute = true, Verb = "print" };
                    Process.Start(p);
                }
                else
                {
                    var p = new ProcessStartInfo(path) { UseShellExecute = true, Verb = "printto" };
                    // Quotes are stripped so the printer name always stays one quoted argument,
                    // e.g. a name of HP "Office" is passed as "HP Office".
                    p.Arguments = "\"" + choice.Replace("\"", "") + "\"";
                    Process.Start(p);
                }
                // Names the chosen printer in the toast when there is one, otherwise uses a
                // generic message.
                Context.Owner.Toast(choice.Length > 0 ? ("Sent to " + choice + ".") : "Sent to the printer.");
            }
            catch (System.Exception pe)
            {
                // If the print did not start, the PDF is opened so it can be printed by hand.
                try
                {
                    // Uses the default shell verb to open the file. If this also fails, the error
                    // is swallowed and the toast below still reports the first failure.
                    var p = new ProcessStartInfo(path) { UseShellExecute = true };
                    Process.Start(p);
                }
                catch { }
                Context.Owner.Toast("The printer did not open (" + pe.Message + "). The invoice PDF is open so you can print it there.");
            }
        }
    }

    /// <summary>
    /// Holds one payment's id and amount, shows a confirmation card and then asks the server to
    /// unapply that payment from the invoice in Context.
    /// </summary>
    private sealed class PaymentRemover
    {
        public int pid;
        public double sum;
        public InvoiceCommands Context;
        public Func<Task> GuardedRemove;
        public EventHandler<RoutedEventArgs> ClickHandler;

        internal async void OnRemoveRequested(object a, RoutedEventArgs b)
        {
            var remove = new Button { Classes = { "solid" }, Content = "Remove payment" };
            // ??= creates the delegate on first use and stores it, so later subscriptions reuse
            // that same delegate instance.
            remove.Click += ClickHandler ??= OnRemoveConfirmed;
            Context.Owner.ShowCard(
                "Remove this " + Money(sum) + " payment?",
                new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "It will be unapplied. The record stays on the invoice and no longer counts "
                                 + "toward the balance.",
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        },
                        remove,
                    },
                },
                420, false);
            // The method does no asynchronous work. This completed await exists only so the async
            // void body contains an await.
            await Task.CompletedTask;
        }

        internal async void OnRemoveConfirmed(object a, RoutedEventArgs b)
        {
            // The Func is cached on first use in the same way as ClickHandler, and Guard receives
            // it rather than running the unapply call directly.
            await Context.Owner.Guard(GuardedRemove ??= UnapplyPaymentAsync);
        }

        internal async Task UnapplyPaymentAsync()
        {
            // The unapply is sent through the invoice_notify endpoint with an op field,
            // identifying the invoice by Context.id and the payment by pid.
            JsonElement resp = await Context.Owner._api.Call("invoice_notify", new Dictionary<string, object>
            {
                { "op", "unapply" },
                { "id", Context.id },
                { "payment_id", pid },
            });
            Context.Owner.ClosePop();
            // If the response has no "invoice" object, the toast reports an amount due of zero.
            double newDue = resp.TryGetProperty("invoice", out var inv) ? JsonFields.D(inv, "due") : 0;
            Context.Owner.Toast("Payment removed. The record stays on the invoice. Amount due is now " + Money(newDue) + ".");
            Context.Owner.PaintInvoice(resp, false);
        }
    }

    /// <summary>
    /// Collects the amount and note from two text boxes and issues a credit to the invoice's
    /// client.
    /// </summary>
    private sealed class CreditIssuer
    {
        public TextBox AmountBox;
        public TextBox note;
        public InvoiceCommands Context;
        public Func<Task> GuardedIssue;

        internal async void OnIssueCreditClicked(object a, RoutedEventArgs b)
        {
            await Context.Owner.Guard(GuardedIssue ??= IssueCreditAsync);
        }

        internal async Task IssueCreditAsync()
        {
            // The amount is sent as raw text without parsing here, and null text in either box
            // becomes an empty string.
            var req = new Dictionary<string, object>
            {
                { "op", "issue" },
                { "id", Context.id },
                { "client_id", JsonFields.S(Context.inv, "client_id") },
                { "amount", AmountBox.Text ?? "" },
                { "note", note.Text ?? "" },
            };
            JsonElement resp = await Context.Owner._api.Call("invoice_credit", req);
            Context.Owner.ClosePop();
            // The balance in the toast is read from the response's top-level "credit" field.
            Context.Owner.Toast("Credit issued. Balance " + Money(JsonFields.D(resp, "credit")));
            Context.Owner.PaintInvoice(resp, false);
        }
    }

    /// <summary>
    /// Holds the full list of rating rows and a fixed Today, and supplies the row predicates,
    /// summary numbers and filter controls for the quality screen.
    /// </summary>
    private sealed class QualityFilterContext
    {
        public MainWindow Owner;
        public List<JsonElement> AllRows;
        public DateTime Today;
        public Avalonia.Controls.WrapPanel filters;
        public TextBox FromBox;
        public TextBox ToBox;
        internal bool MatchesFilters(JsonElement row)
        {
            int sc = JsonFields.I(row, "score");
            // A score filter below 1 means all scores. Otherwise only rows with exactly that score
            // pass.
            if (Owner._qScore >= 1 && sc != Owner._qScore) return false;
            DateTime when = default;
            // A row whose rated_at cannot be parsed is kept only while both date bounds are empty.
            // Any text in a bound, even unparseable text, removes the row.
            if (!DateTime.TryParse(JsonFields.S(row, "rated_at"), out when)) return Owner._qFrom.Length == 0 && Owner._qTo.Length == 0;
            DateTime min = default;
            // Comparing .Date ignores the time of day, so a rating late on the From day still
            // passes. A bound that cannot be parsed is skipped.
            if (DateTime.TryParse(Owner._qFrom, out min) && when.Date < min.Date) return false;
            DateTime max = default;
            if (DateTime.TryParse(Owner._qTo, out max) && when.Date > max.Date) return false;
            return true;
        }
        /// <summary>
        /// Filters AllRows with the given predicate and averages the score field. The label is
        /// always empty. E.g. scores 5, 4 and 3 give (avg 4, n 3). With no rows the average is 0,
        /// because Average would throw on an empty sequence.
        /// </summary>
        internal (string Label, double Avg, int N) ComputeStats(Func<JsonElement, bool> pred)
        {
            List<JsonElement> rows = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(AllRows, pred));
            int n = rows.Count;
            double avg = n == 0 ? 0 : System.Linq.Enumerable.Average(rows, (JsonElement r) => JsonFields.I(r, "score"));
            return ("", avg, n);
        }
        internal bool IsInLast30Days(JsonElement r)
        {
            DateTime d = default;
            // Only a lower bound is applied, so a rated_at later than Today also counts.
            return DateTime.TryParse(JsonFields.S(r, "rated_at"), out d) && d >= Today.AddDays(-30);
        }
        internal bool IsInCurrentMonth(JsonElement r)
        {
            DateTime d = default;
            // Matches the same calendar month and year as Today, regardless of day.
            return DateTime.TryParse(JsonFields.S(r, "rated_at"), out d) && d.Year == Today.Year && d.Month == Today.Month;
        }
        internal bool IsInLast7Days(JsonElement r)
        {
            DateTime d = default;
            // The upper bound is strict, so a rating at or after Today is excluded and the window
            // is the seven days before Today.
            return DateTime.TryParse(JsonFields.S(r, "rated_at"), out d) && d >= Today.AddDays(-7) && d < Today;
        }
        internal void AddFilterButton(string label, int score)
        {
            var handler = new ScoreFilterHandler { Panel = this, score = score };
            // The button is highlighted when its score equals the active filter, e.g. score 0
            // stays lit while no score filter is set.
            bool on = Owner._qScore == handler.score;
            var b = new Button
            {
                Content = label,
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(10, 4),
                FontWeight = FontWeight.Bold,
                Background = on ? MainWindow.BrushOf("#4C1D95") : Brushes.White,
                Foreground = on ? Brushes.White : MainWindow.BrushOf("#111827"),
                BorderBrush = MainWindow.BrushOf("#334155"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
            };
            b.Click += handler.OnFilterClicked;
            filters.Children.Add(b);
        }
        internal void OnApplyDates(object a, RoutedEventArgs b)
        {
            // Null text becomes empty, which MatchesFilters treats as no bound.
            Owner._qFrom = FromBox.Text?.Trim() ?? "";
            Owner._qTo   = ToBox.Text?.Trim() ?? "";
            Owner.PaintQuality();
        }
    }

    /// <summary>
    /// Exact-score predicate whose MatchesScore signature fits ComputeStats, e.g. to count the rows
    /// rated 5.
    /// </summary>
    private sealed class ScoreMatcher
    {
        public int Score;
        internal bool MatchesScore(JsonElement r)
        {
            return JsonFields.I(r, "score") == Score;
        }
    }

    private sealed class ScoreFilterHandler
    {
        public int score;
        public MainWindow.QualityFilterContext Panel;
        internal void OnFilterClicked(object a, RoutedEventArgs e)
        {
            // Sets the active score filter and repaints. No reload happens here.
            Panel.Owner._qScore = score;
            Panel.Owner.PaintQuality();
        }
    }

    private sealed class RatingActions
    {
        public string CustomerEmail;
        public string CustomerName;
        public int score;
        public JsonElement Rating;
        public MainWindow.QualityFilterContext Panel;
        public Func<Task> GuardedDelete;
        internal void OnThankCustomerClicked(object a, RoutedEventArgs b)
        {
            Panel.Owner.OpenCompose(CustomerEmail, "Thank you for your recent service review", "Dear " + CustomerName + ",\n\nThank you for your recent service review.\n\n", 0);
        }
        internal void OnAskPublicReviewClicked(object a, RoutedEventArgs b)
        {
            // A score below 4 only adds a warning toast, and the review request is still composed.
            if (score < 4) Panel.Owner.Toast("This visit was not a high rating. Send a public review only if you still want to.");
            Panel.Owner.OpenCompose(CustomerEmail, "Would you share a public review?",
                "Hi " + CustomerName + ",\n\nIf you have a minute, a public review helps other families find us.\n\nThank you,\n" + Panel.Owner._companyName + "\n", 0);
        }

        internal async void OnDeleteClicked(object a, RoutedEventArgs b)
        {
            await Panel.Owner.Guard(GuardedDelete ??= DeleteRatingAsync);
        }

        internal async Task DeleteRatingAsync()
        {
            await Panel.Owner._api.Call("quality_delete", new Dictionary<string, object> { { "id", JsonFields.I(Rating, "id") } });
            // After the delete, the whole quality view is re-rendered through RenderQuality
            // instead of removing the row locally.
            await Panel.Owner.RenderQuality();
        }

        internal void OnSmsClicked(object a, RoutedEventArgs b)
        {
            string ph = JsonFields.S(Rating, "phone");
            // A rating without a phone shows a toast and opens no composer.
            if (ph.Length == 0) { Panel.Owner.Toast("No phone on this rating."); return; }
            Panel.Owner.OpenSmsComposer(ph);
        }

        internal async void OnCopyClicked(object a, RoutedEventArgs b)
        {
            // Builds text like "name rated 4/5 on when. comment". With no when value the " on"
            // part is dropped, and Trim removes the trailing space left by an empty comment.
            string snippet = CustomerName + " rated " + score + "/5"
                + (JsonFields.S(Rating, "when").Length > 0 ? " on " + JsonFields.S(Rating, "when") : "")
                + ". " + JsonFields.S(Rating, "comment");
            // The clipboard comes from the window's TopLevel. If none is found, nothing is copied.
            var clip = TopLevel.GetTopLevel(Panel.Owner)?.Clipboard;
            if (clip != null) await clip.SetTextAsync(snippet.Trim());
            Panel.Owner.Toast("Rating copied.");
        }
    }

    private sealed partial class SmsPanelState
    {
        public TextBlock msg;
        public MainWindow Owner;
        public int token;
        public TextBlock meta;
        public TextBlock heart;
        public StackPanel log;

        /// <summary>
        /// Returns the navigation task for the "sysmon" screen so the caller can await it.
        /// </summary>
        internal Task OpenMonitorScreen()
        {
            return Owner.Navigate("sysmon");
        }
    }
}
