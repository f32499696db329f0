/*
 * Holds small handler classes that carry the state each MainWindow callback needs, such as the
 * owner window, ids, a JSON row snapshot and controls, so their methods can be attached to Click
 * events or passed as Func<Task> actions. These cover the update download popup, the update-ready
 * dialog, appointment and collection row menus, module navigation buttons and lead buttons.
 * DownloadContext and DownloadTarget pass their stored byte counts and rate into
 * DownloadPopup.UpdateProgress, which sizes the fill bar and writes the percent and speed text.
 * Collection menu entries are built by AddMenuItem, and each click closes the popup before running
 * its action through Owner.Guard.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using SkiaSharp;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Progress popup state: the track and fill borders form the bar, Cancellation stops the
        /// transfer, and finalPath is handed to ShowRestart when the download finishes.
        /// </summary>
        sealed class DownloadPopup
        {
            public Border track;
            public Border fill;
            public TextBlock PercentText;
            public TextBlock detail;
            public CancellationTokenSource Cancellation;
            public string finalPath;
            public MainWindow Owner;

            internal void UpdateProgress(long got, long total, double speed)
            {
                // A total of zero or less means the size is unknown, so the ratio stays 0 and the
                // indeterminate branches below are used; for example, 50 of 200 bytes gives 0.25.
                double ratio = total > 0 ? Math.Clamp((double)got / total, 0, 1) : 0;
                double trackWidth = track.Bounds.Width;
                // A width under 40 is treated as not yet laid out, so a 420 px track is assumed
                // until layout gives a real width.
                if (trackWidth < 40) trackWidth = 420;                                // not measured yet
                // With a known total, the fill is the track width times the ratio, but at least 10
                // px once the ratio is above zero; 0.25 on a 400 px track gives 100 px. With no
                // total, the fill sweeps and restarts every 250000 bytes: 125000 bytes on a 420 px
                // track gives 24 + 0.5 × 420 = 234 px, capped at the track width.
                fill.Width = total > 0 ? Math.Max(ratio <= 0 ? 0 : 10, trackWidth * ratio)
                                       : Math.Min(trackWidth, 24 + got / 250000d % 1d * trackWidth);  // indeterminate
                PercentText.Text = total > 0 ? Math.Round(ratio * 100).ToString("0") + "%" : "…";
                // Speed is treated as bytes per second. At 1048576 or more it shows as MB/s with
                // one decimal, so 1572864 gives "1.5 MB/s". Anything lower shows as whole KB/s,
                // with negative values clamped to 0.
                string spd = speed >= 1048576 ? (speed / 1048576).ToString("0.0") + " MB/s"
                                              : Math.Max(0, speed / 1024).ToString("0") + " KB/s";
                detail.Text = total > 0 ? PrettyBytes(got) + " of " + PrettyBytes(total) + "   ·   " + spd
                                        : PrettyBytes(got) + "   ·   " + spd;
            }

            internal void OnCancelClicked(object a, RoutedEventArgs b)
            {
                // Exceptions from Cancel are swallowed so the popup still closes.
                try { Cancellation.Cancel(); } catch { }
                Owner.ClosePop();
            }

            internal void OnDownloadFinished()
            {
                Owner.ShowRestart(finalPath);
            }
        }

        /// <summary>
        /// Stores a received count, total and rate, and Forward pushes them to the popup as got,
        /// total and speed.
        /// </summary>
        sealed class DownloadContext
        {
            public long Received;
            public long doneTotal;
            public double doneRate;
            public DownloadPopup Popup;

            internal void Forward()
            {
                Popup.UpdateProgress(Received, doneTotal, doneRate);
            }
        }

        /// <summary>
        /// Same forwarding as DownloadContext, but uses its own stored values and reaches the popup
        /// through Source.
        /// </summary>
        sealed class DownloadTarget
        {
            public long snap;
            public long shown;
            public double rate;
            public DownloadContext Source;

            internal void Forward()
            {
                Source.Popup.UpdateProgress(snap, shown, rate);
            }
        }

        /// <summary>
        /// Shows the stored exception's message through the owner window's download-failed view.
        /// </summary>
        sealed class DownloadFailureHandler
        {
            public Exception Error;
            public DownloadPopup Popup;

            internal void ShowFailure()
            {
                Popup.Owner.ShowDownloadFailed(Error.Message);
            }
        }

        sealed class DownloadErrorHandler
        {
            public Exception Error;
            public DownloadPopup Popup;

            internal void ShowFailure()
            {
                Popup.Owner.ShowDownloadFailed(Error.Message);
            }
        }

        sealed class UpdateReadyDialog
        {
            public MainWindow Owner;
            public Button yes;
            public string downloaded;
            public TextBlock err;

            internal void OnCloseClicked(object a, RoutedEventArgs b)
            {
                Owner.ClosePop();
            }

            internal void OnLaunchClicked(object a, RoutedEventArgs b)
            {
                // The button is disabled first so a second click cannot start another launch while
                // this one is running.
                yes.IsEnabled = false;
                try
                {
                    // The note is recorded before the updater starts and is removed in the catch,
                    // so a failed launch leaves nothing remembered.
                    UpdateScreenNote.Remember(Owner);
                    LaunchUpdater(downloaded);
                }
                catch (Exception ex)
                {
                    // Undoes Remember, shows the error text and re-enables the button so the user
                    // can retry.
                    UpdateScreenNote.Forget();
                    err.Text = ex.Message;
                    err.IsVisible = true;
                    yes.IsEnabled = true;
                }
            }
        }

        sealed class AppointmentMenuHandler
        {
            public MainWindow Owner;
            public int apptId;
            public Button burger;
            public JsonElement snap;
            public Func<Task> InvoiceAction;

            internal async void OnInvoiceClicked(object a, RoutedEventArgs ev)
            {
                // Marking the event handled stops the click from also reaching the row it sits in.
                ev.Handled = true;
                // The delegate is created on the first click and reused after that.
                await Owner.Guard(InvoiceAction ??= GenerateInvoice);
            }

            internal Task GenerateInvoice()
            {
                return Owner.GenerateCollectionInvoice(apptId);
            }

            internal void OnBurgerClicked(object a, RoutedEventArgs ev)
            {
                ev.Handled = true;
                Owner.OpenCollectionMenu(burger, snap);
            }
        }

        /// <summary>
        /// Per-row state for the collections popup menu: the row snapshot, invoice id, phone and
        /// amount due, plus the panel that AddMenuItem fills.
        /// </summary>
        sealed class CollectionMenuContext
        {
            public MainWindow Owner;
            public JsonElement snap;
            public int InvoiceId;
            public string phone;
            public double AmountDue;
            public StackPanel menu;

            internal Task GenerateInvoiceFromSnapshot()
            {
                return Owner.GenerateCollectionInvoice(JsonFields.I(snap, "appointment_id"));
            }

            internal Task OpenInvoice()
            {
                return Owner.OpenCollectionInvoice(InvoiceId, false);
            }

            internal async Task CallClient()
            {
                // Keeps only digits for the tel: link, so "+1 (20) 30-40" becomes "1203040".
                string digits = new string(phone.Where(char.IsDigit).ToArray());
                // A failed dialer only shows a toast; the "called" log entry is still attempted,
                // and errors from logging are ignored.
                try { MainWindow.OpenBrowser("tel:" + digits); }
                catch { Owner.Toast("Windows could not open a dialer for " + phone); }
                try { await Owner._api.Call("collections", new Dictionary<string, object> { ["op"] = "log", ["invoice_id"] = InvoiceId, ["action"] = "called", ["note"] = "Called client" }); }
                catch { }
            }

            internal Task MailClient()
            {
                return Owner.OpenCollectionMail(snap);
            }

            internal Task EditNote()
            {
                return Owner.EditCollectionNote(snap);
            }

            internal Task OpenPaymentView()
            {
                return Owner.OpenCollectionInvoice(InvoiceId, true);
            }

            internal async Task MarkPaid()
            {
                // Awaiting an empty action at Background priority lets pending higher-priority UI
                // work run first, such as closing the menu that started this action, before the
                // confirmation dialog opens.
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
                // Formats with US rules regardless of the machine locale, so 1234.5 becomes
                // "$1,234.50".
                string amountText = AmountDue.ToString("C2", CultureInfo.GetCultureInfo("en-US"));
                string choice = await Owner.AskChoice("Force mark paid?", "Force mark this invoice paid in full for " + amountText + "?",
                    new[] { ("yes", "Force mark paid", "#059669"), ("no", "Cancel", "#64748B") });
                if (choice != "yes") return;
                // Checked only after the user confirms, so a row without an invoice still shows
                // the dialog and then throws.
                if (InvoiceId < 1) throw new InvalidOperationException("This row has no invoice to mark paid.");
                JsonElement result = await Owner._api.Call("collections", new Dictionary<string, object> { ["op"] = "paid_toggle", ["invoice_id"] = InvoiceId, ["id"] = InvoiceId, ["paid"] = 1, ["mark"] = "paid" });
                // The call counts as successful only if the response's state field equals "paid",
                // ignoring case; any other value throws.
                if (!JsonFields.S(result, "state").Equals("paid", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The invoice was not marked paid.");
                Owner.Toast("Marked paid. " + amountText + " is now paid.");
                await Owner.RenderCollectionsAsync();
            }

            internal async Task Archive()
            {
                string choice = await Owner.AskChoice("Archive this invoice?", "Archive this invoice? It will leave collections and will not count toward outstanding.",
                    new[] { ("yes", "Archive", "#9F1239"), ("no", "Cancel", "#64748B") });
                if (choice != "yes") return;
                await Owner._api.Call("invoice_pay", new Dictionary<string, object> { ["id"] = InvoiceId, ["do"] = "archive" });
                // Unlike MarkPaid, this queues a collections refresh instead of awaiting a render.
                Owner.QueueCollections();
            }
            /// <summary>
            /// Adds a flat, full-width, left-aligned button with a bold label in the given ink
            /// colour; go runs when it is clicked.
            /// </summary>
            internal void AddMenuItem(string label, string ink, Func<Task> go)
            {
                var btn = new Button
                {
                    Content = new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.Bold, Foreground = MainWindow.BrushOf(ink) },
                    Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(10, 8),
                    HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Cursor = new Cursor(StandardCursorType.Hand)
                };
                btn.Click += new CollectionMenuItemHandler { Owner = this, Action = go }.OnClick;
                menu.Children.Add(btn);
            }
        }

        sealed class CollectionMenuItemHandler
        {
            public Func<Task> Action;
            public CollectionMenuContext Owner;

            internal async void OnClick(object s, RoutedEventArgs ev)
            {
                ev.Handled = true;
                // The popup closes before the action runs, so dialogs the action opens are not
                // stacked over the menu.
                Owner.Owner.ClosePop();
                await Owner.Owner.Guard(Action);
            }
        }

        sealed class ModuleButtonContext
        {
            public string screen;
            public MainWindow Owner;
            public Func<Task> NavigateAction;

            internal async void OnClick(object s, RoutedEventArgs e)
            {
                // Caches the navigation delegate on the first click; every click opens the same
                // screen with null extra arguments.
                await Owner.Guard(NavigateAction ??= NavigateAsync);
            }

            internal Task NavigateAsync()
            {
                return Owner.OpenScreen(screen, null, null);
            }
        }

        sealed partial class MainWindowHandlers
        {
            public MainWindow Owner;
            public JsonElement data;
            public TextBox search;
            public Func<Task> NewLeadAction;
            public Func<Task> LeadPickerAction;
            public Func<Task> SearchAction;
            public Func<Task> RefreshAction;

            internal void OnNewLeadClicked(object a, RoutedEventArgs b)
            {
                Owner.OpenNewLead();
            }

            internal void OnLeadPickerClicked(object a, RoutedEventArgs b)
            {
                // Passes the stored data with true as the second argument of the picker call.
                Owner.OpenLeadPicker(data, true);
            }
        }
    }
}
