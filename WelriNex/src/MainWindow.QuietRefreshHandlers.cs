/*
 * Main-window handlers that turn UI actions into calls on shared async helpers. Some run their
 * work through Guard, while the "Quietly" and "IfReady" variants catch and discard every
 * exception. Several methods return Task but do synchronous work and then await
 * Task.CompletedTask. The sticky-note and notification actions call the API first and only then
 * refresh the chrome and reopen the notes.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Text.Json;

namespace WelriNex;

public partial class MainWindow : Window
{
    // ----- Cold-call status filter -----
    private async void OnColdCallStatusChanged()
    {
        // Returns early while _ccLock is set, so selection changes made during that time trigger
        // no render.
        if (_ccLock) return;
        var index = _ccStatusBox.SelectedIndex;
        if (index < 0 || index >= _ccStatusKeys.Count) return;
        var key = _ccStatusKeys[index];
        // Choosing the status that is already active does nothing, which avoids a redundant
        // render.
        if (key == _ccView) return;
        _ccView = key;
        await Guard(() => RenderColdCall(true));
    }

    private async void OnSendSelectedClick() => await SendSelected();

    // ----- Clients board: own clients or portal clients -----
    private async void OpenClientsTab() => await Guard(async () =>
    {
        // The own-clients view resets paging to page 1, while the portal view keeps the current
        // _clientPage.
        _clientPortal = false; _clientPage = 1;
        await RenderClientsBoard();
    });

    private async void OpenPortalClientsTab() => await Guard(async () =>
    {
        _clientPortal = true;
        await RenderClientsBoard();
    });

    private async void RefreshChromeQuietly()
    {
        try { await RefreshChrome(); } catch { }
    }

    private async void HearNotesQuietly()
    {
        try { await HearNotes(); } catch { }
    }

    private async void RefreshColdCallIfReady()
    {
        // Refreshes only when the cold-call screen is showing, no entry is open and the API token
        // is non-empty.
        if (_screen != "coldcall" || _ccOpen != null || _api.Token.Length == 0) return;
        try { await RenderColdCall(true); } catch { }
    }

    private async System.Threading.Tasks.Task OpenHelpReportAsync()
    {
        OpenCompose(_companyEmail, "Help request",
            "Hi,\n\nI need help with:\n\n", 0);
        await System.Threading.Tasks.Task.CompletedTask;
    }

    private async System.Threading.Tasks.Task FinishHelpReportAsync()
    {
        Toast("Tickets opened from Help stay in the mailbox.");
        await OpenScreen("mail");
    }

    private async System.Threading.Tasks.Task ImportBankLedgerAsync()
    {
        ImportChosenLedger("bank");
        await System.Threading.Tasks.Task.CompletedTask;
    }

    private async System.Threading.Tasks.Task ImportCardLedgerAsync()
    {
        ImportChosenLedger("card");
        await System.Threading.Tasks.Task.CompletedTask;
    }

    private async void OpenOtherGuarded() => await Guard(OpenOtherRefile);

    // ----- Sticky notes -----
    private async void ClearStickyPinsThenNotes() => await Guard(async () =>
    {
        // If this call throws, the refresh and OpenNotes are skipped.
        await _api.Call("sticky_clear_pins");
        await RefreshChrome(); OpenNotes(null);
    });

    private async System.Threading.Tasks.Task MarkNotificationsReadThenNotesAsync()
    {
        // Unlike ClearStickyPinsThenNotes, this method has no Guard, so a failure propagates to
        // the caller.
        await _api.Call("notification_read", new());
        await RefreshChrome(); OpenNotes(null);
    }
}
