using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed class SmsCheckState
    {
        public TextBlock smsState;

        public MainWindow window;

        internal async Task CheckSmsGatewayAsync()
        {
            // Set before the await so the label shows progress until the call returns.
            smsState.Text = "Sending the heartbeat…";
            JsonElement result = await window._api.Call("sms_check", new Dictionary<string, object?> { ["op"] = "ping" });
            string text = JsonFields.S(result, "state");
            string errorText = JsonFields.S(result, "error");
            // When the gateway is up, the label shows the reported state. Otherwise it shows the
            // error text, or falls back to the state when the error is empty.
            smsState.Text = (JsonFields.B(result, "up") ? ("Gateway accepted the check (" + text + ").") : ("Gateway did not confirm. " + ((errorText.Length > 0) ? errorText : text)));
            // Green for up and red for not confirmed, using the same "up" flag as the text above.
            smsState.Foreground = (JsonFields.B(result, "up") ? MainWindow.BrushOf("#047857") : MainWindow.BrushOf("#BE123C"));
        }
    }

    private sealed class MessagePopupHandler
    {
        public string snapPhone;

        public string snapWhen;

        public string note;

        public SmsCheckState smsCheck;

        public Func<Task>? replyHandler;

        internal void ShowMessagePopup(object? sender, PointerPressedEventArgs e)
        {
            StackPanel stackPanel = new StackPanel
            {
                Spacing = 8.0
            };
            stackPanel.Margin = new Thickness(16.0);
            stackPanel.Children.Add(new TextBlock
            {
                Text = snapPhone,
                FontWeight = FontWeight.Bold,
                FontSize = 16.0
            });
            stackPanel.Children.Add(new TextBlock
            {
                Text = snapWhen,
                FontSize = 12.0,
                Foreground = MainWindow.BrushOf("#64748B")
            });
            stackPanel.Children.Add(new TextBlock
            {
                Text = note,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14.0
            });
            // The first click stores OpenComposerAsync in replyHandler, so later popups from this
            // handler reuse that same delegate for their Reply button.
            stackPanel.Children.Add(smsCheck.window.DeskBtn("Reply", "#0369A1", replyHandler ?? (replyHandler = OpenComposerAsync)));
            Window window = smsCheck.window.DeskWindow("Text from " + snapPhone, 460.0, 360.0);
            window.Content = new ScrollViewer
            {
                Content = stackPanel
            };
            smsCheck.window.Pop(window);
        }

        internal async Task OpenComposerAsync()
        {
            smsCheck.window.OpenSmsComposer(snapPhone);
            await Task.CompletedTask;
        }
    }

    private sealed class PayrollDeskState
    {
        public MainWindow window;

        public TextBox fromBox;

        public TextBox toBox;

        public JsonElement data;

        internal async Task RunPayrollAsync()
        {
            JsonElement result = await window._api.Call("payroll", new Dictionary<string, object?>
            {
                ["op"] = "run",
                ["from"] = (fromBox.Text ?? ""),
                ["to"] = (toBox.Text ?? "")
            });
            // An empty server message falls back to a generic toast.
            window.Toast(JsonFields.S(result, "message").Length > 0 ? JsonFields.S(result, "message") : "Payroll opened.");
            // Opens the run whose id the server returned. Per the help text, running the same
            // dates again opens that payroll rather than a new one.
            await window.OpenPayrollRun(JsonFields.I(result, "id"));
        }

        internal async Task ShowHelpAsync()
        {
            window.ShowCard("How payroll works", new TextBlock
            {
                Text = "Pay is calculated from visits on the schedule. The week runs Saturday through Friday. Running the same dates again opens that payroll. Approve a draft, then mark it paid. Reopen puts it back to draft. Delete is only for a draft.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14.0
            }, 480.0, false);
            await Task.CompletedTask;
        }

        internal void OpenRecordAt(int idx)
        {
            // idx is a position within data, not a run id. The run id is read from the record.
            JsonElement rec = window.DeskAt(data, idx);
            window.Guard(() => window.OpenPayrollRun(JsonFields.I(rec, "id")));
        }
    }

    private sealed partial class PayrollActions
    {
        public MainWindow window;

        /// <summary>
        /// The payroll run that every op in this class sends as "id".
        /// </summary>
        public int id;

        internal async Task RefreshPayrollAsync()
        {
            await window._api.Call("payroll", new Dictionary<string, object?> { ["op"] = "refresh", ["id"] = id });
            window.Toast("Schedule pulled in again. Bonuses, profit share, and deductions were kept.");
            // Each op closes the open popup and then reopens the run by id, so the view is rebuilt
            // from the updated run.
            window.ClosePop();
            await window.OpenPayrollRun(id);
        }

        internal async Task ApprovePayrollAsync()
        {
            await window._api.Call("payroll", new Dictionary<string, object?> { ["op"] = "approve", ["id"] = id });
            window.Toast("Payroll approved. Edit it again only if you reopen it.");
            window.ClosePop();
            await window.OpenPayrollRun(id);
        }

        internal async Task DeletePayrollAsync()
        {
            await window._api.Call("payroll", new Dictionary<string, object?> { ["op"] = "delete", ["id"] = id });
            window.Toast("Draft payroll deleted.");
            window.ClosePop();
            // A deleted run cannot be reopened, so this returns to the payroll screen instead.
            await window.ShowScreen("payroll");
        }

        internal async Task MarkPaidAsync()
        {
            await window._api.Call("payroll", new Dictionary<string, object?> { ["op"] = "paid", ["id"] = id });
            window.Toast("Marked paid.");
            window.ClosePop();
            await window.OpenPayrollRun(id);
        }

        internal async Task ReopenPayrollAsync()
        {
            await window._api.Call("payroll", new Dictionary<string, object?> { ["op"] = "reopen", ["id"] = id });
            window.Toast("Payroll is a draft again.");
            window.ClosePop();
            await window.OpenPayrollRun(id);
        }

        // Its state machine awaited one server reply (JsonElement) and then one file task: the
        // payroll PDF export in MainWindow.PayrollLinesAndCharge.cs.
        internal Task RunNoopAsync() => ExportPdfAsync();
    }
}
