/*
 * Nested helper classes of MainWindow that back payroll run editing, PDF printing and the charge
 * screen. The payroll helpers each send one "payroll" operation through window._api.Call, using
 * the run id held by their PayrollActions owner. After a successful call they show a toast, close
 * the popup and reopen the run with OpenPayrollRun so the view reloads from the server.
 * PdfPrintState hands a PDF path to the shell print verbs and falls back to opening the file.
 * ChargeContext holds the controls and flags of a charge screen and builds an in-place confirm
 * overlay and action buttons, whose click handlers live in ConfirmDialogContext and
 * ChargeActionRunner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class PayrollActions
    {
        /// <summary>
        /// Asks the server for op "pdf" on this run, then passes the returned base64 text and
        /// filename to OpenServerPdf, using "payroll.pdf" when the filename comes back empty.
        /// </summary>
        internal async Task ExportPdfAsync()
        {
            JsonElement result = await window._api.Call("payroll", new Dictionary<string, object>
            {
                ["op"] = "pdf",
                ["id"] = id
            });
            await window.OpenServerPdf(JsonFields.S(result, "pdf_base64"), (JsonFields.S(result, "filename").Length > 0) ? JsonFields.S(result, "filename") : "payroll.pdf");
        }
    }

    /// <summary>
    /// Edit form for one line of a payroll run; LineId names the line inside the run whose id is
    /// Owner.id.
    /// </summary>
    private sealed class PayLineEditor
    {
        public int LineId;

        public TextBox method;

        public TextBox rate;

        public TextBox clocked;

        public TextBox wages;

        public TextBox bonus;

        public TextBox share;

        public TextBox DeductionsBox;

        public TextBox note;

        public PayrollActions Owner;

        /// <summary>
        /// Sends every field as raw text with no parsing or checks here, so any validation is left
        /// to the server; a null Text falls back to "hourly" for the method, "0" for the money and
        /// rate fields, and an empty string for clocked hours and notes.
        /// </summary>
        internal async Task SaveLineAsync()
        {
            await Owner.window._api.Call("payroll", new Dictionary<string, object>
            {
                ["op"] = "save_line",
                ["id"] = Owner.id,
                ["line"] = new Dictionary<string, object>
                {
                    ["id"] = LineId,
                    ["pay_method"] = method.Text ?? "hourly",
                    ["rate"] = rate.Text ?? "0",
                    ["clocked_hours"] = clocked.Text ?? "",
                    ["wages"] = wages.Text ?? "0",
                    ["bonus"] = bonus.Text ?? "0",
                    ["profit_share"] = share.Text ?? "0",
                    ["deductions"] = DeductionsBox.Text ?? "0",
                    ["notes"] = note.Text ?? ""
                }
            });
            // Runs only after the call returns; if Call throws, the popup stays open and the run
            // is not reloaded.
            Owner.window.Toast("Saved.");
            Owner.window.ClosePop();
            await Owner.window.OpenPayrollRun(Owner.id);
        }

        /// <summary>
        /// Unlike save_line, the line is named by a top-level "line_id" rather than a nested line
        /// object.
        /// </summary>
        internal async Task DropLineAsync()
        {
            await Owner.window._api.Call("payroll", new Dictionary<string, object>
            {
                ["op"] = "drop_line",
                ["id"] = Owner.id,
                ["line_id"] = LineId
            });
            Owner.window.Toast("Removed from this payroll.");
            Owner.window.ClosePop();
            await Owner.window.OpenPayrollRun(Owner.id);
        }
    }

    /// <summary>
    /// Staff picker that adds one person to the run whose id is Owner.id.
    /// </summary>
    private sealed class AddPersonDialog
    {
        public ComboBox pick;

        public PayrollActions Owner;

        internal async Task AddPersonAsync()
        {
            // The staff id lives in the Tag of the selected ComboBoxItem; no selection, an item
            // that is not a ComboBoxItem or a non-string tag all give "", which stops at the toast
            // below without calling the server.
            string text = (pick.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            if (text.Length == 0)
            {
                Owner.window.Toast("Choose a person from staff.");
                return;
            }
            await Owner.window._api.Call("payroll", new Dictionary<string, object>
            {
                ["op"] = "add_person",
                ["id"] = Owner.id,
                ["cleaner_id"] = text
            });
            Owner.window.Toast("Person added. They have no visits in this period unless you refresh.");
            Owner.window.ClosePop();
            await Owner.window.OpenPayrollRun(Owner.id);
        }
    }

    /// <summary>
    /// Printer picker, owning window and file path used to print one PDF.
    /// </summary>
    private sealed class PdfPrintState
    {
        public ComboBox pick;

        public MainWindow Owner;

        public string path;

        /// <summary>
        /// With no printer selected, the shell "print" verb sends the file to the default printer;
        /// with a name selected, "printto" gets that name as one quoted argument.
        /// </summary>
        internal void OnPrintClicked(object a, RoutedEventArgs b)
        {
            string? obj = pick.SelectedItem as string;
            if (obj == null)
            {
                obj = "";
            }
            string text = obj;
            // Drops always-on-top so windows opened by the shell are not kept behind this one.
            Owner.Topmost = false;
            try
            {
                if (text.Length == 0)
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo(path)
                    {
                        UseShellExecute = true,
                        Verb = "print"
                    };
                    Process.Start(startInfo);
                }
                else
                {
                    // Double quotes are stripped from the printer name so it cannot end the quoted
                    // argument early, e.g. Lab "B" becomes "Lab B".
                    ProcessStartInfo printToInfo = new ProcessStartInfo(path)
                    {
                        UseShellExecute = true,
                        Verb = "printto",
                        Arguments = "\"" + text.Replace("\"", "") + "\""
                    };
                    Process.Start(printToInfo);
                }
                MainWindow mainWindow = Owner;
                string toastText;
                // Same empty check as above, so the toast names the printer only when one was
                // picked.
                if (text.Length <= 0)
                {
                    toastText = "Sent to the printer.";
                }
                else
                {
                    string[] strings = new string[3] { "Sent to ", text, "." };
                    toastText = string.Concat(strings);
                }
                mainWindow.Toast(toastText);
            }
            catch (Exception ex)
            {
                // On any failure to start printing, the PDF is opened with its default handler; a
                // failure there is ignored so the toast below still reports the first error.
                try
                {
                    ProcessStartInfo viewerInfo = new ProcessStartInfo(path)
                    {
                        UseShellExecute = true
                    };
                    Process.Start(viewerInfo);
                }
                catch
                {
                }
                Owner.Toast("The printer did not open (" + ex.Message + "). The PDF is open so you can print it there.");
            }
        }
    }

    private sealed partial class ChargeContext
    {
        /// <summary>
        /// Grid that receives overlays such as the confirm shade from ShowConfirm.
        /// </summary>
        public Grid host;

        public TextBlock status;

        public MainWindow Owner;

        public string clientId;

        public JsonElement prep;

        public StackPanel page;

        public int id;

        public int epoch;

        public JsonElement seed;

        public string methodKey;

        public WrapPanel methodBar;

        /// <summary>
        /// Callback stored with the payment method bar; its bool argument is supplied by whoever
        /// calls it.
        /// </summary>
        public Action<bool> syncMethod;

        public bool pickingSaved;

        public string savedPm;

        public StackPanel savedList;

        public StackPanel cardPanel;

        public RadioButton NewCardOption;

        public bool unpaidBanner;

        public bool ready;

        public bool square;

        public StackPanel billFields;

        public CheckBox billDiff;

        public string frontData;

        public string backData;

        public string receiptData;

        public bool returning;

        public Button rec;

        public bool prompted;

        public TextBox amount;

        public CheckBox saveCard;

        public TextBox cardName;

        public TextBox billName;

        public TextBox billAddr;

        public TextBox billCity;

        public TextBox billState;

        public TextBox billZip;

        public TextBox checkNo;

        public TextBox notes;

        public TextBox last4;

        public TextBox auth;

        public bool busy;

        public StackPanel checkPanel;

        public StackPanel termPanel;

        public Button achBtn;

        public WrapPanel mpBar;

        public string mpKey;

        public StackPanel mpCheckWrap;

        public StackPanel mpNotesWrap;

        public Border mpShade;

        public TextBlock mpErr;

        public TextBox mpCheck;

        public TextBox mpNotes;

        public Border mpCard;

        public Action ChangedCallback;

        /// <summary>
        /// Builds a card with the title, wrapped text and buttons, wraps it in a dark translucent
        /// shade, adds the shade to host and returns the task of a fresh TaskCompletionSource. The
        /// caller awaits that task, which the ConfirmDialogContext handlers wired to the buttons
        /// complete; dialog.shade is set so those handlers can reach the overlay.
        /// </summary>
        internal Task<bool> ShowConfirm(string title, string text, string yes, string no, string yesBg)
        {
            ConfirmDialogContext dialog = new ConfirmDialogContext();
            dialog.Context = this;
            dialog.tcs = new TaskCompletionSource<bool>();
            dialog.shade = null;
            Border border = new Border
            {
                MaxWidth = 460.0,
                Background = Brushes.White,
                BorderBrush = BrushOf("#6D28D9"),
                BorderThickness = new Thickness(2.0),
                CornerRadius = new CornerRadius(16.0),
                Padding = new Thickness(14.0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Border child = border;
            StackPanel stackPanel = new StackPanel
            {
                Spacing = 8.0
            };
            stackPanel.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeight.Bold,
                FontSize = 16.0,
                Foreground = BrushOf("#111827")
            });
            stackPanel.Children.Add(new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Foreground = BrushOf("#334155"),
                FontSize = 13.0
            });
            StackPanel buttonRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8.0,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // An empty "no" label leaves out the cancel button, giving a single-button notice.
            if (no.Length > 0)
            {
                Button button = new Button
                {
                    Content = no,
                    Padding = new Thickness(14.0, 8.0),
                    Background = Brushes.White,
                    Foreground = BrushOf("#334155"),
                    BorderBrush = BrushOf("#CBD5E1"),
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(8.0)
                };
                button.Click += new EventHandler<RoutedEventArgs>(dialog.OnCancel);
                buttonRow.Children.Add(button);
            }
            // yesBg is a colour string parsed by BrushOf, so the caller picks the confirm colour,
            // for example a warning tone for a destructive action.
            Button yesButton = new Button
            {
                Content = yes,
                Padding = new Thickness(14.0, 8.0),
                Background = BrushOf(yesBg),
                Foreground = Brushes.White,
                FontWeight = FontWeight.Bold,
                BorderThickness = new Thickness(0.0),
                CornerRadius = new CornerRadius(8.0)
            };
            yesButton.Click += new EventHandler<RoutedEventArgs>(dialog.OnConfirm);
            buttonRow.Children.Add(yesButton);
            stackPanel.Children.Add(buttonRow);
            child.Child = stackPanel;
            Border shadeBorder = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#99000000"))
            };
            shadeBorder.Child = child;
            dialog.shade = shadeBorder;
            // Presses on the shade, including those that bubble up from the card, are marked
            // handled so they do not reach the controls underneath.
            dialog.shade.PointerPressed += delegate (object? _, PointerPressedEventArgs e)
            {
                e.Handled = true;
            };
            // Added as the last child of host so it draws over the earlier children sharing its
            // cell.
            host.Children.Add(dialog.shade);
            return dialog.tcs.Task;
        }

        /// <summary>
        /// Creates a bold, full-width button from hex colour strings; the click goes to a
        /// ChargeActionRunner that holds this context and the go delegate, so the async work runs
        /// there rather than in a lambda here.
        /// </summary>
        internal Button MakeActionButton(string text, string bg, string fg, Func<Task> go)
        {
            ChargeActionRunner runner = new ChargeActionRunner();
            runner.Context = this;
            runner.Action = go;
            Button button = new Button
            {
                Content = text,
                Background = BrushOf(bg),
                Foreground = BrushOf(fg),
                FontWeight = FontWeight.Bold,
                BorderThickness = new Thickness(0.0),
                CornerRadius = new CornerRadius(10.0),
                Padding = new Thickness(12.0, 8.0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            button.Click += new EventHandler<RoutedEventArgs>(runner.OnRun);
            return button;
        }
    }
}
